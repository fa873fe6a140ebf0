/*
 * Lists the dropped-file workflow kinds, with NativePdf sharing Pdf's value.
 */
namespace LandeNo.Pdf.Application;

public enum FileDropWorkflow { None, Pdf, Word, Excel, Images, NativePdf = Pdf }
