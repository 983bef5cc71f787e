using FenlaTor.Core;

namespace FenlaTor.Tests;

/// <summary>The taskbar badge AppController.UpdateTaskbarOverlay draws for today's open tasks.</summary>
public sealed class TaskBadgeTests
{
    [Theory]
    [InlineData(7, true, false, "7")]
    [InlineData(99, true, false, "99")]
    [InlineData(100, true, false, "99+")]
    [InlineData(0, true, false, null)]
    [InlineData(5, false, false, null)]
    [InlineData(5, true, true, null)]
    public void BadgeShowsCountsUpTo99WhenEnabledAndNotRecording(int count, bool enabled, bool recording, string? text) =>
        Assert.Equal(text, TaskBadge.Text(count, enabled, recording));

    [Theory]
    [InlineData(1, "1 open task today")]
    [InlineData(0, "0 open tasks today")]
    public void DescriptionIsSingularForOneOnly(int count, string text) =>
        Assert.Equal(text, TaskBadge.Description(count));
}
