// Stands in for the licence classes of Aspose.Pdf, Aspose.Imaging, Aspose.Words, Aspose.Cells,
// Aspose.Slides, Aspose.Diagram, Aspose.Tasks, Aspose.Note and Aspose.BarCode (not available here).
// No licence can be applied to a stand-in: every SetLicense refuses.
namespace Aspose
{
    public abstract class LicenseBase
    {
        private readonly string product;

        protected LicenseBase(string product)
        {
            this.product = product;
        }

        public bool Embedded { get; set; }

        public void SetLicense(Stream stream) =>
            throw new InvalidOperationException($"{product} is not available here; its licence cannot be applied.");
    }
}

namespace Aspose.Pdf { public class License() : LicenseBase("Aspose.Pdf") { } }
namespace Aspose.Imaging { public class License() : LicenseBase("Aspose.Imaging") { } }
namespace Aspose.Words { public class License() : LicenseBase("Aspose.Words") { } }
namespace Aspose.Cells { public class License() : LicenseBase("Aspose.Cells") { } }
namespace Aspose.Slides { public class License() : LicenseBase("Aspose.Slides") { } }
namespace Aspose.Diagram { public class License() : LicenseBase("Aspose.Diagram") { } }
namespace Aspose.Tasks { public class License() : LicenseBase("Aspose.Tasks") { } }
namespace Aspose.Note { public class License() : LicenseBase("Aspose.Note") { } }
namespace Aspose.BarCode { public class License() : LicenseBase("Aspose.BarCode") { } }
