/*
 * Lists three zoom modes, with FitPage (value 0) as the default.
 */
namespace LandeNo.Pdf.Application;

public enum ReaderZoomMode { FitPage, FitWidth, Custom }
