using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyAnime.App.Services;
using MyAnime.Core;

namespace MyAnime.App.ViewModels;

public static class DetailLabels
{
    /// <summary>Étoile pleine si la note (0-5) atteint le numéro de l'étoile.</summary>
    public static readonly IMultiValueConverter StarOn = new StarConverter();

    private sealed class StarConverter : IMultiValueConverter
    {
        /// <summary>
        /// A star is filled only when both bindings deliver ints and its number is at most the
        /// rating. For example, star 3 is on at rating 4, and every star is off at rating 0.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) =>
            values.Length == 2
            && values[0] is int star && values[1] is int rating
            && star <= rating;

        /// <summary>
        /// The conversion runs one way only: clicking a star has to set the rating by some other
        /// route.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}

public sealed partial class SeasonTab(int index, SeasonDef def) : ObservableObject
{
    public int Index { get; } = index;
    public SeasonDef Def { get; } = def;
    public string Label { get; } = def.IsSpecials ? "Bonus" : def.Name;
    public int Count { get; } = def.Episodes.Count;

    [ObservableProperty] private bool _isSelected;
}

public sealed partial class EpisodeTile(int seasonIndex, int index, EpisodeInfo info, bool seen) : ObservableObject
{
    public int SeasonIndex { get; } = seasonIndex;
    public int Index { get; } = index;
    public EpisodeInfo Info { get; } = info;
    public bool IsBonus { get; init; }
    /// <summary>
    /// 1-based for display: index 0 is shown as "Ép. 1".
    /// </summary>
    public int Number { get; } = index + 1;

    [ObservableProperty] private bool _seen = seen;

    public string Tooltip
    {
        get
        {
            string line = (IsBonus ? $"Bonus {Number}" : $"Ép. {Number}") + (Info.Title is { } t ? " · " + t : "");
            List<string> meta = [];
            // A regular tile whose episode comes from TMDB season 0 is flagged as a special.
            if (!IsBonus && Info.Ref.TmdbSeason == 0) meta.Add("épisode spécial");
            // 95 min gives "1 h 35", 60 gives "1 h 00", 45 gives "45 min".
            if (Info.Runtime is { } m) meta.Add(m >= 60 ? $"{m / 60} h {m % 60:00}" : $"{m} min");
            if (Info.AirDate is { } d) meta.Add($"diffusé le {d:dd/MM/yyyy}");
            // The second line appears only when at least one detail is known.
            return meta.Count == 0 ? line : line + "\n" + string.Join(" · ", meta);
        }
    }
}

public sealed record StatusOption(WatchStatus Value, string Label)
{
    /// <summary>
    /// Returning Label lets a ComboBox show the text without an item template.
    /// </summary>
    public override string ToString() => Label;
}
