// Stand-in for Microsoft Word's automation interface (Microsoft.Office.Interop.Word): Word can't run here,
// so the application and its document collection open the .docx itself, in memory, through DocumentFormat.OpenXml.
using System.IO;
using DocumentFormat.OpenXml.Packaging;

namespace Microsoft.Office.Interop.Word
{
    public interface _Application
    {
        void Quit();
    }

    public class Application : _Application
    {
        public Documents Documents { get; } = new Documents();

        public void Quit()
        {
        }
    }

    public class Documents
    {
        /// <summary>
        /// Opens the named .docx into memory: whatever is done to the document, the file on disk stays as it is.
        /// </summary>
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles, ref object PasswordDocument, ref object PasswordTemplate,
            ref object Revert, ref object WritePasswordDocument, ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            MemoryStream stream = new MemoryStream();
            stream.Write(File.ReadAllBytes((string)FileName));
            return new Document(WordprocessingDocument.Open(stream, true));
        }
    }

    public enum WdInformation
    {
        wdNumberOfPagesInDocument = 4
    }
}
