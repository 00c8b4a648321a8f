using Rhino.Geometry;

namespace GalneVio.Core.Creation.NonManifoldConversion.Hem;

/// <summary>
/// Result of hem creation operation.
/// </summary>
public class HemCreationResult
{
    /// <summary>
    /// Private so that results come only from Succeeded and Failed. A success then carries no
    /// message, and a failure never carries a face.
    /// </summary>
    private HemCreationResult(bool success, int faceIndex, BrepFace? resultFace, string? errorMessage)
    {
        Success = success;
        FaceIndex = faceIndex;
        ResultFace = resultFace;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Gets a value indicating whether gets whether the hem creation was successful.
    /// </summary>
    public bool Success { get; }

    /// <summary>
    /// Gets an optional error message of the hem creation operation.
    /// </summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// Gets the face index that was processed.
    /// </summary>
    public int FaceIndex { get; }

    /// <summary>
    /// Gets the result face if successful.
    /// </summary>
    public BrepFace? ResultFace { get; }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    /// <param name="faceIndex">The face index.</param>
    /// <param name="resultFace">The resulting face.</param>
    /// <returns>A successful result.</returns>
    public static HemCreationResult Succeeded(int faceIndex, BrepFace resultFace)
    {
        // FaceIndex is recorded for both outcomes, so a failure still identifies the face it
        // concerns.
        return new HemCreationResult(success: true, faceIndex, resultFace, errorMessage: null);
    }

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    /// <param name="faceIndex">The face index.</param>
    /// <param name="errorMessage">The error message.</param>
    /// <returns>A failed result.</returns>
    public static HemCreationResult Failed(int faceIndex, string errorMessage)
    {
        return new HemCreationResult(success: false, faceIndex, resultFace: null, errorMessage);
    }
}
