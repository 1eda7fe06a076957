/*
 * Exposes scoreboard window options on a tab by forwarding each property straight to a
 * ScoreboardViewModel, or to the app context for live results. The forwarded values are layout,
 * position, size and padding. Every setter returns early when the value is unchanged. Otherwise it
 * writes through and raises PropertyChanged for its own name. As a result the target object holds
 * the only copy of each value, and changes take effect as soon as the binding pushes them.
 * LayoutCollection lists every value of the ScoreboardLayout enum for a selector.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Resources;
using System.Windows.Data;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.ViewModels;

public class ScoreboardOptionsViewModel : ViewModel, ITabViewModel
{
    private readonly IScoreboardAppContext _appContext;
    private readonly ScoreboardViewModel _scoreboard;
    private readonly ResourceManager _rm = new(typeof(Strings));

    public ScoreboardOptionsViewModel(IScoreboardAppContext appContext, ScoreboardViewModel scoreboard)
    {
        _appContext = appContext;
        _scoreboard = scoreboard;
        // Enum.GetValues returns the values ordered by their underlying number, and each is boxed
        // as Enum for the collection view.
        LayoutCollection = new ListCollectionView(
            Enum.GetValues(typeof(ScoreboardLayout)).Cast<Enum>().Select(value => value).ToList());
    }

    public ICollectionView LayoutCollection { get; set; }

    /// <summary>
    /// Unlike the other properties, this one is stored on the app context rather than on the
    /// scoreboard.
    /// </summary>
    public bool LiveResultsEnabled
    {
        get => _appContext.LiveResultsEnabled;
        set
        {
            if (_appContext.LiveResultsEnabled == value) return;
            _appContext.LiveResultsEnabled = value;
            RaisePropertyChanged(nameof(LiveResultsEnabled));
        }
    }

    /// <summary>
    /// The scoreboard's own Layout is the backing value, so the getter reflects changes made
    /// elsewhere, although no notification is raised for them here.
    /// </summary>
    public ScoreboardLayout Layout
    {
        get => _scoreboard.Layout;
        set
        {
            if (_scoreboard.Layout == value) return;
            _scoreboard.Layout = value;
            RaisePropertyChanged(nameof(Layout));
        }
    }

    /// <summary>
    /// No range check is made here; any integer, including a negative one, reaches the scoreboard
    /// as is.
    /// </summary>
    public int Top
    {
        get => _scoreboard.Top;
        set
        {
            if (_scoreboard.Top == value) return;
            _scoreboard.Top = value;
            RaisePropertyChanged(nameof(Top));
        }
    }

    public int Left
    {
        get => _scoreboard.Left;
        set
        {
            if (_scoreboard.Left == value) return;
            _scoreboard.Left = value;
            RaisePropertyChanged(nameof(Left));
        }
    }

    /// <summary>
    /// Size values pass through unchecked in the same way, so zero or negative widths are left to
    /// the scoreboard to handle.
    /// </summary>
    public int Width
    {
        get => _scoreboard.Width;
        set
        {
            if (_scoreboard.Width == value) return;
            _scoreboard.Width = value;
            RaisePropertyChanged(nameof(Width));
        }
    }

    public int Height
    {
        get => _scoreboard.Height;
        set
        {
            if (_scoreboard.Height == value) return;
            _scoreboard.Height = value;
            RaisePropertyChanged(nameof(Height));
        }
    }

    /// <summary>
    /// The four padding properties follow the same compare, write and notify pattern, one side
    /// each.
    /// </summary>
    public int PaddingTop
    {
        get => _scoreboard.PaddingTop;
        set
        {
            if (_scoreboard.PaddingTop == value) return;
            _scoreboard.PaddingTop = value;
            RaisePropertyChanged(nameof(PaddingTop));
        }
    }

    public int PaddingBottom
    {
        get => _scoreboard.PaddingBottom;
        set
        {
            if (_scoreboard.PaddingBottom == value) return;
            _scoreboard.PaddingBottom = value;
            RaisePropertyChanged(nameof(PaddingBottom));
        }
    }

    public int PaddingLeft
    {
        get => _scoreboard.PaddingLeft;
        set
        {
            if (_scoreboard.PaddingLeft == value) return;
            _scoreboard.PaddingLeft = value;
            RaisePropertyChanged(nameof(PaddingLeft));
        }
    }

    public int PaddingRight
    {
        get => _scoreboard.PaddingRight;
        set
        {
            if (_scoreboard.PaddingRight == value) return;
            _scoreboard.PaddingRight = value;
            RaisePropertyChanged(nameof(PaddingRight));
        }
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler; a missing resource still yields null
    /// at run time.
    /// </summary>
    public string Header => _rm.GetString("ScoreboardOptionsTab_Header")!;
}
