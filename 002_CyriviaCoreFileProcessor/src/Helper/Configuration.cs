namespace Cyrivia.Core.FileProcessor.Helper
{
    /// <summary>
    /// Shared settings for the file processor, held in mutable static fields.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// Max parallelism degree used in PDF to print images conversions
        /// </summary>
        public static int ImageConversionParallelismDegree = 10;
    }
}
