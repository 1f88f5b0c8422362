using Xunit;

public class SnippetInputTests {
    [Fact]
    public void RemoveAnswersBeforeAnyWindowsCall() {
        var desktop = Helper.Desktop();
        Assert.Equal(2, Helper.Run(desktop, null, "snippet-input-remove", "Renbevex Desktop Beta").Code);
        Assert.Equal((0, ""), Helper.Run(desktop, null, "snippet-input-remove", "Renbevex Desktop"));
    }
}
