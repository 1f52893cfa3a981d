/*
 * Tests WizardMapper against the built-in WizardConfig schemas. Missing required fields are
 * reported by their labels, with blank text counting as missing. The preview JSON carries the
 * schema type and keeps non-ASCII values unescaped. IsValidUrl accepts only absolute http and
 * https addresses.
 */
using PelmeTro.Domain.Models;

namespace PelmeTro.Domain.Tests;

public class WizardMapperTests
{
    [Fact]
    public void MissingRequiredFields_AreListedByLabel_BlankTextCountingAsMissing()
    {
        // displayName holds only spaces and shortName is absent, so both count as missing. The
        // empty competencies list does not appear in the expected output.
        var values = new Dictionary<string, object> { ["displayName"] = "  ", ["competencies"] = new List<string>() };

        // The labels come back in this order. Filling displayName and shortName below empties the
        // list, which ties these two labels to those two fields.
        Assert.Equal(new[] { "ФИО", "Как обращаться" }, WizardMapper.GetMissingRequiredFields(WizardConfig.PersonSchema, values));
        values["displayName"] = "Иван";
        values["shortName"] = "ivan";
        Assert.Empty(WizardMapper.GetMissingRequiredFields(WizardConfig.PersonSchema, values));
    }

    [Fact]
    public void PreviewJson_CarriesTheSchemaTypeAndTheValuesUnescaped()
    {
        var json = WizardMapper.ToPreviewJson(WizardConfig.OrganizationSchema, new Dictionary<string, object> { ["displayName"] = "КиберТех" });

        Assert.Contains("\"type\": \"core:entity.community.organization\"", json);
        Assert.Contains("\"displayName\": \"КиберТех\"", json);
    }

    /// <summary>
    /// A scheme other than http or https, a relative path and blank text are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/a.png", true)]
    [InlineData("http://example.com", true)]
    [InlineData("ftp://example.com/a", false)]
    [InlineData("/avatar.png", false)]
    [InlineData(" ", false)]
    public void IsValidUrl_AcceptsOnlyAbsoluteHttpAndHttps(string url, bool expected) =>
        Assert.Equal(expected, WizardMapper.IsValidUrl(url));
}
