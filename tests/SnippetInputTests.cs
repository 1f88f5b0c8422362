using Xunit;

public class SnippetInputTests {
    [Fact]
    public void RemoveAnswersBeforeAnyWindowsCall() {
        Assert.Equal(2, Helper.Run(null, null, "snippet-input-remove", "Renbevex Desktop Beta").Code);
        Assert.Equal((0, ""), Helper.Run(null, null, "snippet-input-remove", "Renbevex Desktop"));
    }
}
