using System.Text;
using System.Text.Json;

namespace LandeNo.Pdf.EngineHost.Contracts;

/// <summary>
/// Version stamped on every request and reply; only the major number has to match.
/// </summary>
public sealed record ProtocolVersion(int Major, int Minor)
{
    public static ProtocolVersion Current { get; } = new(WorkerProtocol.Major, WorkerProtocol.Minor);
}

public sealed record WorkerRequest(ProtocolVersion ProtocolVersion, Guid RequestId, string Operation, JsonElement Payload);

/// <summary>
/// A successful reply carries Payload and no Error; a failed one carries Error and no Payload.
/// </summary>
public sealed record WorkerResponse(ProtocolVersion ProtocolVersion, Guid RequestId, bool Success, JsonElement? Payload, WorkerError? Error);

public sealed record WorkerError(WorkerErrorCode ErrorCode, string DiagnosticId, string? SafeDetail);

public sealed record EmptyPayload;

public sealed record CapabilitiesPayload(int ContractMajor, int ContractMinor, string EngineVersion, string BuildId, string[] CapabilityIds);

public sealed class ProtocolValidationException(WorkerErrorCode code, string message) : Exception(message)
{
    public WorkerErrorCode Code { get; } = code;
}

public static class ProtocolJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    public static JsonElement ToElement(object? value) =>
        JsonSerializer.SerializeToElement(value, value?.GetType() ?? typeof(object), Options);

    public static T DeserializePayload<T>(JsonElement payload)
    {
        try
        {
            return payload.Deserialize<T>(Options) ?? throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Payload is null.");
        }
        catch (JsonException)
        {
            throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Payload is malformed.");
        }
    }
}

public static class ProtocolValidator
{
    public static void Validate(WorkerRequest request)
    {
        CheckVersion(request.ProtocolVersion);
        if (request.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(request.Operation))
        {
            throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Request id and operation are required.");
        }
    }

    /// <summary>
    /// A reply must answer the request it is matched to and carry exactly one of payload or error.
    /// </summary>
    public static void Validate(WorkerResponse response, Guid expectedRequestId)
    {
        CheckVersion(response.ProtocolVersion);
        if (response.RequestId != expectedRequestId
            || (response.Success ? response.Payload is null || response.Error is not null : response.Error is null))
        {
            throw new ProtocolValidationException(WorkerErrorCode.BufferBoundsInvalid, "Worker reply is malformed.");
        }
    }

    /// <summary>
    /// Returns the full path. Paths must be absolute, because the worker's current directory is
    /// not the caller's; an input path must name an existing regular file.
    /// </summary>
    public static string ValidatePath(string? path, bool requireRegularFile)
    {
        if (string.IsNullOrEmpty(path) || path.Length > WorkerProtocol.MaxPathCharacters || path.Contains('\0') || !Path.IsPathFullyQualified(path))
        {
            throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Path is invalid.");
        }

        var fullPath = Path.GetFullPath(path);
        if (requireRegularFile && !File.Exists(fullPath))
        {
            throw new FileNotFoundException("Input file was not found.", fullPath);
        }

        return fullPath;
    }

    /// <summary>
    /// A null or empty value means no password and gives an empty array.
    /// </summary>
    public static byte[] DecodePassword(string? passwordBase64)
    {
        if (string.IsNullOrEmpty(passwordBase64))
        {
            return [];
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(passwordBase64);
        }
        catch (FormatException)
        {
            throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Password is not valid Base64.");
        }

        return bytes.Length <= WorkerProtocol.MaxPasswordBytes
            ? bytes
            : throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Password is too long.");
    }

    /// <summary>
    /// Four bytes a pixel: each row needs Width × 4 bytes, and Stride × Height must fit within
    /// Capacity, which itself stays within MaxBitmapBytes.
    /// </summary>
    public static void ValidateBitmap(SharedBitmapPayload bitmap)
    {
        if (string.IsNullOrEmpty(bitmap.MapName) || bitmap.MapName.Length > WorkerProtocol.MaxMapNameCharacters
            || bitmap.Width <= 0 || bitmap.Height <= 0 || bitmap.Stride < (long)bitmap.Width * 4
            || bitmap.Capacity <= 0 || bitmap.Capacity > WorkerProtocol.MaxBitmapBytes
            || (long)bitmap.Stride * bitmap.Height > bitmap.Capacity
            || bitmap.PixelFormat != "BGRA32")
        {
            throw new ProtocolValidationException(WorkerErrorCode.BufferBoundsInvalid, "Bitmap descriptor is invalid.");
        }
    }

    private static void CheckVersion(ProtocolVersion? version)
    {
        if (version?.Major != WorkerProtocol.Major)
        {
            throw new ProtocolValidationException(WorkerErrorCode.ProtocolMismatch, "Protocol version is not supported.");
        }
    }
}

public static class BoundedJsonLines
{
    /// <summary>
    /// Reads one line without its terminator, or null at end of input. A line over maxBytes UTF-8
    /// bytes is read to its end and then refused, so the next read starts on the next line.
    /// </summary>
    public static async Task<string?> ReadLineAsync(TextReader reader, int maxBytes, CancellationToken cancellationToken)
    {
        var line = new StringBuilder();
        var bytes = 0;
        var tooLong = false;
        var buffer = new char[1];
        while (true)
        {
            if (await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false) == 0)
            {
                if (line.Length == 0 && !tooLong) return null;
                break;
            }

            var value = buffer[0];
            if (value == '\n') break;
            if (tooLong) continue;
            // A surrogate pair counts 4 bytes in all, two for each half.
            bytes += value < 0x80 ? 1 : value < 0x800 ? 2 : char.IsSurrogate(value) ? 2 : 3;
            if (bytes > maxBytes)
            {
                tooLong = true;
                line.Clear();
                continue;
            }

            line.Append(value);
        }

        if (tooLong)
        {
            throw new ProtocolValidationException(WorkerErrorCode.InvalidRequest, "Line exceeds the control limit.");
        }

        if (line.Length > 0 && line[^1] == '\r') line.Length--;
        return line.ToString();
    }
}

public static class PdfiumPixelNormalizer
{
    /// <summary>
    /// Swaps the first and third byte of every pixel in place, turning RGBA rows into BGRA rows.
    /// </summary>
    public static unsafe void RgbaToBgra(byte* pixels, int width, int height, int stride)
    {
        for (var y = 0; y < height; y++)
        {
            var row = pixels + (long)y * stride;
            for (var x = 0; x < width; x++)
            {
                var pixel = row + x * 4;
                (pixel[0], pixel[2]) = (pixel[2], pixel[0]);
            }
        }
    }
}
