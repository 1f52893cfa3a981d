/*
 * Checks both ways of getting server strings: ServerStringsLocalizer.CreateLocalizer and the
 * standard StringLocalizer<ServerStrings> built from a ResourceManagerStringLocalizerFactory. For
 * each, the key Import.UrlExists must be found and formatted with its argument.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelmeTro.Shared;

namespace PelmeTro.Domain.Tests;

public class LocalizerTests
{
    [Fact]
    public void Messages_ComeAsFormattedText_FromBothLocalizers()
    {
        // Default localization options and a null logger factory, so resources are looked up with
        // no configured resources path and nothing is logged.
        var factory = new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance);
        var localizers = new IStringLocalizer[] { ServerStringsLocalizer.CreateLocalizer(), new StringLocalizer<ServerStrings>(factory) };

        foreach (var localizer in localizers)
        {
            var message = localizer["Import.UrlExists", "https://alice.example"];
            // A missing resource in Microsoft.Extensions.Localization returns the key itself as
            // the value with ResourceNotFound set. The two checks below rule that out from both
            // sides.
            Assert.False(message.ResourceNotFound);
            Assert.Contains("https://alice.example", message.Value);
            Assert.DoesNotContain("Import.UrlExists", message.Value);
        }
    }
}
