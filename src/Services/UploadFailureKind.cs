/*
 * Numbered upload failure categories, from None to Other, covering request, server, network and
 * response cases.
 */
namespace Daltedor.Revit.Services;

public enum UploadFailureKind
{
    None = 0,
    BadRequest = 1,
    Unauthorized = 2,
    Forbidden = 3,
    NotFound = 4,
    Conflict = 5,
    PayloadTooLarge = 6,
    ServerError = 7,
    Network = 8,
    BadResponse = 9,
    Other = 10,
}
