using Cyrivia.Core.Domain.Storage;

namespace Cyrivia.Core.FileProcessor.Interface
{
	/// <summary>
	/// Operations a single file converter offers on its FileSource.
	/// </summary>
	internal interface IFileConvertor
	{
		/// <summary>
		/// Returns the FileSource this converter works on.
		/// </summary>
		public FileSource Data();

		/// <summary>
		/// Convert FileSource to a pdf type.
		/// </summary>
		public void ToPdf();

		/// <summary>
		/// Convert FileSource to a jpg type.
		/// </summary>
		public void ToJpg();

		/// <summary>
		/// Convert FileSource to a pdf and afterwards to a .jpg file.
		/// </summary>
		public void ToPreview();
	}
}
