/*
 * Parses the deprecation header of a response into a LibVersionPolicy, covering a full policy, an
 * unknown subject with only a message, and a response that has no header.
 */
using System.Net;
using TaldaTo.Internal;

namespace TaldaTo.Tests;

public class DeprecationHeaderTests
{
    [Fact]
    public void HeaderIsParsedIntoAPolicy()
    {
        using var killed = new HttpResponseMessage(HttpStatusCode.UpgradeRequired);
        // A capitalised "Library" is expected to map to DeprecationSubject.Library, with every
        // parameter carried across.
        killed.Headers.Add(HttpExtensions.DeprecationHeader,
            "Library; min-version=\"2.0.0\"; sunset=2027-03-01; link=\"https://example.test/upgrade\"; message=\"Please upgrade\"");
        using var warned = new HttpResponseMessage(HttpStatusCode.OK);
        warned.Headers.Add(HttpExtensions.DeprecationHeader, "gadget; message=\"Soon\"");

        var policy = killed.TryParseDeprecation();
        var notice = warned.TryParseDeprecation();

        Assert.Equal(new LibVersionPolicy
        {
            Subject = DeprecationSubject.Library,
            MinVersion = "2.0.0",
            Sunset = "2027-03-01",
            Link = "https://example.test/upgrade",
            Message = "Please upgrade",
            RequiresUpgrade = true,
        }, policy);
        // An unknown subject such as "gadget" maps to Other, and this 200 reply yields
        // RequiresUpgrade false.
        Assert.Equal((DeprecationSubject.Other, "Soon", false), (notice!.Subject, notice.Message, notice.RequiresUpgrade));
        // A response without the header gives null, not an empty policy.
        Assert.Null(new HttpResponseMessage(HttpStatusCode.OK).TryParseDeprecation());
    }
}
