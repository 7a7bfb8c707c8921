/*
 * Runs the notifier with a title and body and checks only its exit code: 0 normally, 3 for an
 * empty body, 2 for a single argument.
 */
using Xunit;

public class NotifierTests
{
    static readonly Dictionary<string, string> None = new();

    [Fact]
    public void ShowsTheBalloonAndExitsZero() => Assert.Equal(0, Programs.Run(true, None, Programs.Notifier, "标题", "正文"));

    [Fact]
    public void EmptyTextShowsNoBalloonAndExitsThree() => Assert.Equal(3, Programs.Run(true, None, Programs.Notifier, "标题", ""));

    /// <summary>
    /// Runs under plain mono with no virtual display, since a bad argument count should end before
    /// any tray icon.
    /// </summary>
    [Fact]
    public void WrongArgumentCountExitsTwo() => Assert.Equal(2, Programs.Run(false, None, Programs.Notifier, "标题"));
}
