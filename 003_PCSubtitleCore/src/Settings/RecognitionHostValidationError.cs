/*
 * Three recognition host validation outcomes; None is value 0 and the default.
 */
namespace PCSubtitle.Core.Settings;

public enum RecognitionHostValidationError
{
    None,
    Required,
    Invalid
}
