/*
 * Checks EditableTransponderLoop, which edits a TransponderLoop. It maps the loop's stored
 * start-channel text to the StartChannel enum and back. BeginEdit takes a snapshot, CancelEdit
 * restores it, and EndEdit keeps the edits and drops the snapshot.
 */
using FenraTor.Options.ViewModels.Support;
using FenraTor.Port.Concrete.Protocols.Transponder;

namespace FenraTor.Tests.Options;

public class EditableTransponderLoopTests
{
    [Theory]
    [InlineData("3", StartChannel.C3)]
    [InlineData("none", StartChannel.None)]
    [InlineData("", StartChannel.All)]
    [InlineData(null, StartChannel.All)]
    [InlineData("x", StartChannel.All)]
    public void StartChannel_reads_the_stored_text(string stored, StartChannel expected)
        => Assert.Equal(expected, new EditableTransponderLoop(new TransponderLoop { StartChannel = stored }).StartChannel);

    [Theory]
    [InlineData(StartChannel.C8, "8")]
    [InlineData(StartChannel.None, "none")]
    [InlineData(StartChannel.All, "")]
    public void StartChannel_writes_text_that_reads_back(StartChannel channel, string stored)
    {
        var loop = new EditableTransponderLoop { StartChannel = channel };
        Assert.Equal(stored, loop.Loop.StartChannel);
        Assert.Equal(channel, loop.StartChannel);
    }

    [Fact]
    public void CancelEdit_restores_the_values_from_BeginEdit()
    {
        var loop = new EditableTransponderLoop(new TransponderLoop
        {
            Id = "1", Name = "500F", Location = LoopLocation.F1, Position = 0.1m, StartChannel = "2", PassingOffset = 0.5m
        });
        var changed = new List<string>();
        loop.BeginEdit();
        loop.Name = "X";
        loop.Location = LoopLocation.L4;
        loop.StartChannel = StartChannel.None;
        loop.PassingOffset = 1m;
        // Subscribing only after the edits means the list records just the notifications that
        // CancelEdit raises.
        loop.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        loop.CancelEdit();

        // The start channel is checked on the wrapped loop, so the original text "2" is restored,
        // not just the enum.
        Assert.Equal(("500F", LoopLocation.F1, "2", 0.5m), (loop.Name, loop.Location, loop.Loop.StartChannel, loop.PassingOffset));
        Assert.Contains(nameof(loop.Name), changed);
        // Id was never edited, and CancelEdit raises no notification for it.
        Assert.DoesNotContain(nameof(loop.Id), changed);
    }

    [Fact]
    public void EndEdit_keeps_the_edits_and_drops_the_snapshot()
    {
        var loop = new EditableTransponderLoop { Name = "A" };
        loop.BeginEdit();
        loop.Name = "B";
        loop.EndEdit();

        // EndEdit leaves the edited name on the wrapped loop.
        Assert.Equal("B", loop.Loop.Name);
        // Once EndEdit has dropped the snapshot, a later CancelEdit throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(loop.CancelEdit);
    }
}
