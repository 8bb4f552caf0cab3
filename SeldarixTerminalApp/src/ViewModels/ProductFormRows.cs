using System;
using System.Windows.Input;
using Seldarix.Terminal.App.Helpers;

namespace Seldarix.Terminal.App.ViewModels
{
    /// <summary>Unit picker option. Exposes the default content unit so the Content
    /// box's unit picker can track it.</summary>
    public class UnitOption
    {
        public UnitOption(string value, string label, string? defaultContentUnit = null)
        {
            Value = value;
            Label = label;
            DefaultContentUnit = defaultContentUnit;
        }

        public string Value { get; }
        public string Label { get; }
        public string? DefaultContentUnit { get; }
    }

    /// <summary>Content / Pack choice card row.</summary>
    public class ChoiceRow : ViewModelBase
    {
        public ChoiceRow(string value, string title, string desc, string? eg, bool comingSoon = false)
        {
            Value = value;
            Title = title;
            Desc = desc;
            // A null example becomes an empty string, not "e.g. ", so HasEg stays false and the
            // view can hide the line.
            Eg = eg == null ? "" : "e.g. " + eg;
            ComingSoon = comingSoon;
        }

        public string Value { get; }
        public string Title { get; }
        public string Desc { get; }
        public string Eg { get; }
        public bool HasEg => Eg.Length > 0;
        public bool ComingSoon { get; }
        public System.Windows.Input.ICommand? SelectCommand { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        private bool _isLocked;
        public bool IsLocked
        {
            get => _isLocked;
            // IsUnlocked is computed from the same field, so it is raised by hand whenever
            // IsLocked really changes, keeping both bindings in step.
            set { if (SetProperty(ref _isLocked, value)) OnPropertyChanged(nameof(IsUnlocked)); }
        }
        public bool IsUnlocked => !_isLocked;
    }

    /// <summary>Compact warning chip.</summary>
    public record IssueChip(string Tone, string Text);

    /// <summary>Ingredient chip.</summary>
    public record ChipRow(string Tone, string Text);

    /// <summary>Layout-preview pricing line: label and value.</summary>
    public record PreviewPrice(string Label, string Value, bool IsPrimary);

    /// <summary>One checklist footer line.
    /// State: todo (not done, not submitted) · error (not done, submitted) · done (done).</summary>
    public record ChecklistItem(string Label, bool Done, bool Submitted)
    {
        public bool IsError => !Done && Submitted;
        public bool IsTodo => !Done && !Submitted;
    }

    /// <summary>
    /// One editable price level row. Each row owns its own price text plus
    /// markup/pack-price/margin columns and a status badge. Edits are reported through
    /// <see cref="Edited"/>.
    /// </summary>
    public class PriceLevelInputRow : ViewModelBase
    {
        public PriceLevelInputRow(string levelId, string levelName, string code,
            bool isDefault, decimal? markupPercent)
        {
            LevelId = levelId;
            LevelName = levelName;
            // Falls back to the level name when the code is null, empty or whitespace, so the
            // badge is never blank as long as the name is not.
            BadgeText = string.IsNullOrWhiteSpace(code) ? levelName : code;
            IsDefault = isDefault;
            MarkupPercent = markupPercent;
            // The row does not reset itself; it hands itself to whoever subscribed to
            // ResetRequested. With no subscriber the command does nothing.
            ResetCommand = new RelayCommand(_ => ResetRequested?.Invoke(this), null);
        }

        public string LevelId { get; }
        public string LevelName { get; }
        public string BadgeText { get; }
        public bool IsDefault { get; }
        public bool IsEditable => !IsDefault;
        public RelayCommand ResetCommand { get; }

        /// <summary>Configured markup percentage for this level.</summary>
        public decimal? MarkupPercent { get; }

        private string _price = "";
        /// <summary>Price value for this level. Empty means cleared.</summary>
        public string Price
        {
            get => _price;
            // Edited fires only when the value actually changes; assigning the same text is a
            // no-op.
            set { if (SetProperty(ref _price, value)) Edited?.Invoke(); }
        }
        /// <summary>
        /// Sets the price without raising Edited, so code that recomputes prices can write back
        /// into a row without looping into another edit notification. Bindings still get
        /// PropertyChanged.
        /// </summary>
        internal void SetPriceSilently(string value) => SetProperty(ref _price, value);

        private bool _showPack;
        public bool ShowPack { get => _showPack; set => SetProperty(ref _showPack, value); }

        private bool _isManual;
        public bool IsManual { get => _isManual; set => SetProperty(ref _isManual, value); }

        /// <summary>
        /// The dash placeholders show until computed values are assigned.
        /// </summary>
        private string _markupText = "—";
        public string MarkupText { get => _markupText; set => SetProperty(ref _markupText, value); }

        private string _packPriceText = "—";
        public string PackPriceText { get => _packPriceText; set => SetProperty(ref _packPriceText, value); }

        private string _marginText = "—";
        public string MarginText { get => _marginText; set => SetProperty(ref _marginText, value); }

        private string _marginTone = "muted";
        public string MarginTone { get => _marginTone; set => SetProperty(ref _marginTone, value); }

        internal Action? Edited;
        internal Action<PriceLevelInputRow>? ResetRequested;
    }
}
