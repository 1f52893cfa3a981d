/*
 * Four field control kinds; Text, being zero, is the default.
 */
namespace PelmeTro.Domain.Models;

public enum FieldControl
{
    Text,
    Textarea,
    Url,
    Tags
}
