using Xunit;

public class CommandLoopTests
{
    [Fact]
    public void AnswersEachLineAndGoesOnAfterErrors()
    {
        using (var w = new Worker())
        {
            // A blank line gets no reply, so the next reply is the next command's.
            Assert.Equal("ERROR: unknown command", w.Send("\n{\"cmd\":\"nope\"}"));
            Assert.StartsWith("ERROR: ", w.Send("not json"));
            Assert.Equal("ERROR: unknown command", w.Send("{\"x\":1}"));
            Assert.Equal(0, w.Close());
        }
    }
}
