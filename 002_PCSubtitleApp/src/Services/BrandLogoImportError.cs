/*
 * Lists the outcomes of importing a brand logo, with None meaning no error.
 */
namespace PCSubtitle.App.Services;

public enum BrandLogoImportError
{
    None,
    UnsupportedFormat,
    FileTooLarge,
    InvalidImage,
    StorageUnavailable
}
