/*
 * Holds the dialog's option lists and choices. ApplyStyleQueryResult refills both lists and
 * preselects their first items; GetSubmitSelection turns the current choice into the values to
 * submit.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>重新美化小窗：选风格、构图，填提示词。没有选风格时为 auto</summary>
public sealed class AiRebeautifyViewModel : ViewModelBase
{
    private AiBeautifyOptionItem? _selectedStyle;
    private AiBeautifyOptionItem? _selectedComposition;
    private string? _prompt;

    public ObservableCollection<AiBeautifyOptionItem> Styles { get; } = new();

    public ObservableCollection<AiBeautifyOptionItem> Compositions { get; } = new();

    public AiBeautifyOptionItem? SelectedStyle { get => _selectedStyle; set => SetProperty(ref _selectedStyle, value); }

    public AiBeautifyOptionItem? SelectedComposition { get => _selectedComposition; set => SetProperty(ref _selectedComposition, value); }

    public string? Prompt { get => _prompt; set => SetProperty(ref _prompt, value); }

    /// <summary>
    /// Clears before adding, so a repeat call replaces the lists; an empty list leaves its
    /// selection null.
    /// </summary>
    public void ApplyStyleQueryResult(IReadOnlyList<AiBeautifyOptionItem> styles, IReadOnlyList<AiBeautifyOptionItem> compositions)
    {
        Styles.Clear();
        Compositions.Clear();
        foreach (var style in styles)
        {
            Styles.Add(style);
        }
        foreach (var composition in compositions)
        {
            Compositions.Add(composition);
        }
        SelectedStyle = Styles.FirstOrDefault();
        SelectedComposition = Compositions.FirstOrDefault();
    }

    /// <summary>
    /// No selected style gives "auto". A prompt "  sunset  " becomes "sunset", and a blank or
    /// whitespace-only prompt becomes null.
    /// </summary>
    public (string StyleId, string? CompositionId, string? Prompt) GetSubmitSelection() =>
        (SelectedStyle?.Id ?? "auto", SelectedComposition?.Id, string.IsNullOrWhiteSpace(Prompt) ? null : Prompt.Trim());
}
