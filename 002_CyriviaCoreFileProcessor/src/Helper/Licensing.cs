using Aspose.Cells;
using Aspose.Diagram;
using Aspose.Imaging;
using Aspose.Note;
using Aspose.Pdf;
using Aspose.Slides;
using Aspose.Tasks;
using Aspose.Words;
using System.IO;

namespace Cyrivia.Core.FileProcessor.Helper
{
    /// <summary>
    /// Applies one licence text to every Aspose library the processor uses when the class is first
    /// accessed.
    /// </summary>
    public static class Licensing
    {
        public static readonly string GetLicText;

        /// <summary>
        /// Calling this empty method triggers the static constructor, so the licences are applied
        /// before the first conversion.
        /// </summary>
        public static void Load()
        {
            // Actual loading is done by static constructor.
            // But to enable access to this, it has to be referenced from some path in the code.
            // Also this introduces special behaviour for this static initializer, which is important that it is excuted early.
        }

        static Licensing()
        {
            GetLicText = @"<License>
  <Data>
    <LicensedTo>Example Company</LicensedTo>
    <EmailTo>licensing@company.example</EmailTo>
    <LicenseType>Developer Small Business</LicenseType>
    <LicenseNote>1 Developer And 1 Deployment Location</LicenseNote>
    <OrderID>ORDER_ID_PLACEHOLDER</OrderID>
    <UserID>USER_ID_PLACEHOLDER</UserID>
    <OEM>This is not a redistributable license</OEM>
    <Products>
      <Product>Aspose.Total for .NET</Product>
    </Products>
    <EditionType>Professional</EditionType>
    <SerialNumber>SERIAL_NUMBER_PLACEHOLDER</SerialNumber>
    <SubscriptionExpiry>20230110</SubscriptionExpiry>
    <LicenseVersion>3.0</LicenseVersion>
    <LicenseInstructions>https://purchase.aspose.com/policies/use-license</LicenseInstructions>
  </Data>
  <Signature>LICENSE_SIGNATURE_PLACEHOLDER</Signature>
</License>";
            // All libraries read the licence from the same stream, so the position must return to
            // zero before each SetLicense, otherwise the next reader starts at the end and finds
            // no data.
            using (MemoryStream ms = new MemoryStream())
            {
                // The writer is not disposed, because disposing it would also close the memory
                // stream that the licence calls still need.
                StreamWriter sw = new StreamWriter(ms);
                sw.Write(GetLicText);
                sw.Flush();
                ms.Position = 0;

                //ms implementation
                var license = new Aspose.Pdf.License();
                license.SetLicense(ms);
                // Embedded is set only on the PDF licence object.
                license.Embedded = true;
                ms.Position = 0;
                new Aspose.Imaging.License().SetLicense(ms);
                // without resetting position after each case, you'll get bizzare errors.
                ms.Position = 0;
                new Aspose.Words.License().SetLicense(ms);
                ms.Position = 0;
                new Aspose.Cells.License().SetLicense(ms);
                ms.Position = 0;
                new Aspose.Diagram.License().SetLicense(ms);
                ms.Position = 0;
                new Aspose.Slides.License().SetLicense(ms);
                ms.Position = 0;
                new Aspose.Tasks.License().SetLicense(ms);
                ms.Position = 0;
                new Aspose.Note.License().SetLicense(ms);
                ms.Position = 0;
                new Aspose.BarCode.License().SetLicense(ms);
                ms.Position = 0;
            }
        }
    }
}
