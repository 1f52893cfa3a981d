using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace PelmeTro.Shared;

/// <summary>
/// Resource type of the server messages in ServerStrings.resx beside this file.
/// </summary>
public sealed class ServerStrings
{
}

/// <summary>
/// Localizer for callers without dependency injection.
/// </summary>
public static class ServerStringsLocalizer
{
    /// <summary>
    /// Builds the ServerStrings localizer with the standard resource factory and default options.
    /// </summary>
    public static IStringLocalizer<ServerStrings> CreateLocalizer() =>
        new StringLocalizer<ServerStrings>(new ResourceManagerStringLocalizerFactory(
            Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
}
