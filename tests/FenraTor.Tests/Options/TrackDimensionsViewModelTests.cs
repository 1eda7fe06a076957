/*
 * Tests the track-dimensions dialog model from open to close. Open hands it a loop list through
 * the dialog parameters, captures whatever RequestClose passes, and sets the geometry for a 400 m
 * track. Save is expected to close with OK and fill that same list with the eight standard loops,
 * reusing a loop already at one of those locations and leaving other locations alone. Cancel is
 * expected to close with Cancel.
 */
using System.ComponentModel;
using FenraTor.Options.ViewModels;
using FenraTor.Options.ViewModels.Support;
using FenraTor.Port.Concrete.Protocols.Transponder;
using Prism.Services.Dialogs;

namespace FenraTor.Tests.Options;

public class TrackDimensionsViewModelTests
{
    // A standard 400 m track: inner lane radius 25.5 m, lane width 4 m, straight 112 m.
    private static (TrackDimensionsViewModel Model, Func<IDialogResult> Result) Open(BindingList<EditableTransponderLoop> loops)
    {
        var model = new TrackDimensionsViewModel();
        // Stays null until the dialog closes; the returned lambda reads it later, after a command
        // has run.
        IDialogResult result = null;
        model.RequestClose += r => result = r;
        model.OnDialogOpened(new DialogParameters { { "title", "Track" }, { "loops", loops } });
        model.InnerLaneRadius = 25.5;
        model.LaneWidth = 4;
        model.StraightLength = 112;
        return (model, () => result);
    }

    [Fact]
    public void Save_places_the_eight_loops_of_a_standard_track()
    {
        var (model, result) = Open(new BindingList<EditableTransponderLoop>());
        Assert.Equal(400.0, model.CalculatedLength, 2);

        model.SaveCommand.Execute();

        Assert.Equal(ButtonResult.OK, result().Result);
        var loops = result().Parameters.GetValue<BindingList<EditableTransponderLoop>>("loops");
        Assert.Equal(new[] { "101", "102", "103", "104", "105", "106", "107", "108" }, loops.Select(x => x.Id));
        Assert.Equal(new[] { "500F", "RCM", "RCX", "1000S", "LCI", "LCM", "LCX", "1000F" }, loops.Select(x => x.Name));
        Assert.Equal(new[] { LoopLocation.F1, LoopLocation.L1, LoopLocation.L2, LoopLocation.F3, LoopLocation.L3, LoopLocation.L4, LoopLocation.L5, LoopLocation.F2 },
            loops.Select(x => x.Location));
        // Positions are fractions of the lap, so 0.39 is 156 m and 0.89 is 356 m of the 400 m
        // length.
        double[] positions = [0, 0.13996, 0.24991, 0.39000, 0.53009, 0.64005, 0.75000, 0.89000];
        // Loops 103 to 105 are expected to get the full correction and 102 and 106 half of it; the
        // outer lane gets the same amount negated.
        double[] inner = [0, 0.007854, 0.015708, 0.015708, 0.015708, 0.007854, 0, 0];
        for (var i = 0; i < loops.Count; i++)
        {
            Assert.Equal(positions[i], (double)loops[i].Position, 4);
            Assert.Equal(inner[i], (double)loops[i].InnerLaneCorrection, 4);
            Assert.Equal(-inner[i], (double)loops[i].OuterLaneCorrection, 4);
        }
    }

    [Fact]
    public void Save_updates_an_existing_loop_in_place_and_keeps_other_locations()
    {
        var curveEnd = new EditableTransponderLoop { Id = "7", Location = LoopLocation.L2, Position = 0.5m, StartChannel = StartChannel.C3 };
        var lap6 = new EditableTransponderLoop { Id = "9", Location = LoopLocation.L6, Position = 0.95m };
        var loops = new BindingList<EditableTransponderLoop> { curveEnd, lap6 };
        var (model, _) = Open(loops);

        model.SaveCommand.Execute();

        // The two given loops plus seven new ones. L2 is reused, so only the other seven standard
        // locations are added, and L6 is not one of the eight.
        Assert.Equal(9, loops.Count);
        Assert.Same(curveEnd, loops.Single(x => x.Location == LoopLocation.L2));
        // Id and start channel survive the save, while the name is replaced by the standard one
        // for L2.
        Assert.Equal(("7", "RCX", StartChannel.C3), (curveEnd.Id, curveEnd.Name, curveEnd.StartChannel));
        Assert.Equal(0.24991, (double)curveEnd.Position, 4);
        Assert.Equal(0.95m, lap6.Position);
        // New loops are appended after the existing ones and numbered from 101 in order, whichever
        // location they fill.
        Assert.Equal(new[] { "101", "102", "103", "104", "105", "106", "107" }, loops.Skip(2).Select(x => x.Id));
    }

    [Fact]
    public void Cancel_closes_without_result()
    {
        var (model, result) = Open(new BindingList<EditableTransponderLoop>());
        model.CancelCommand.Execute();
        Assert.Equal(ButtonResult.Cancel, result().Result);
    }
}
