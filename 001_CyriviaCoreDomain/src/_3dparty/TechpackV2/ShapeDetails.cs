/*
 * Pattern shape export data: Shapes holds export flags, per-colorway layouts that place each shape
 * with its fabric id and name at a position, and files that link a colorway and shape id to a
 * file.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
	public class ShapeDetail
	{
		public int id { get; set; }
		public string name { get; set; }
		public int fabric { get; set; }
		public string fabricName { get; set; }
		public double posX { get; set; }
		public double posY { get; set; }
	}

	public class Layout
	{
		public string colorwayName { get; set; }
		public string file { get; set; }
		public IList<ShapeDetail> shapes { get; set; }
	}

	/// <summary>
	/// Shares its name with System.IO.File, so code importing both namespaces must qualify it.
	/// </summary>
	public class File
	{
		public string colorway { get; set; }
		public int shape { get; set; }
		public string file { get; set; }

	}

	public class Shapes
	{
		public bool exportPdf { get; set; }
		public bool includeTextures { get; set; }
		public bool lottaDrawings { get; set; }
		public bool attachments { get; set; }
		public bool includeAllowance { get; set; }
		public bool allSizes { get; set; }
		public bool drawRulers { get; set; }
		public List<Layout> layout { get; set; }
		public IList<File> files { get; set; }

	}
}
