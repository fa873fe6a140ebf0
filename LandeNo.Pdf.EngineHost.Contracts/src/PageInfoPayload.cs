/*
 * Declares a request record (token, page index) and a result record with size and rotation.
 */
namespace LandeNo.Pdf.EngineHost.Contracts;

public sealed record PageInfoPayload(Guid DocumentToken, int PageIndex);
public sealed record PageInfoResultPayload(int PageIndex, double WidthPoints, double HeightPoints, int Rotation);
