/*
 * Checks that GTCmdArgHandler turns dash, slash and bare arguments into -name=value pairs and
 * leaves out the -gts: argument.
 */
using Xunit;

namespace GTSUpdater.Tests;

public class GTCmdArgHandlerTests {
    [Fact]
    public void ArgumentFormsArePassedBackAsNameValuePairs() {
        var args = new GTCmdArgHandler(["-user=me", "/lang de", "flag", "-gts:restartDelay=5", "-token=abc==", "-url=http://host/?a=b"]);

        Assert.Equal("-user=me -lang=de -flag=flag -token=abc== -url=http://host/?a=b ", args.AsString());
    }
}
