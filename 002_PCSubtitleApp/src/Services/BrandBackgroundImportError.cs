/*
 * Lists the outcomes of importing a brand background image, with None meaning no error.
 */
using System.Windows;

namespace PCSubtitle.App.Services;

public enum BrandBackgroundImportError
{
    None,
    UnsupportedFormat,
    FileTooLarge,
    InvalidImage,
    StorageUnavailable
}
