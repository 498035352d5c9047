/*
 * Keeps a scale factor and the three text boxes that express it (percent, width, height) in
 * agreement, using a base size fixed at construction. Every edit typed into a box is parsed into a
 * scale, and SyncFrom rewrites the other two boxes from it. The _syncing flag stops those rewrites
 * from re-entering the TextChanged handlers. After each change, ShowResult checks the scale's
 * range and enables or disables OK.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace LorroNia.Editor;

/// <summary>
/// Scales the image by a percentage or to a size. The percentage and the two
/// size boxes are kept in step with each other.
/// </summary>
public partial class ResizeDialog : Window
{
    private readonly int _baseWidth;
    private readonly int _baseHeight;
    /// <summary>
    /// Set only while the dialog writes box text itself, so the TextChanged events those writes
    /// raise are ignored instead of looping back into SyncFrom.
    /// </summary>
    private bool _syncing;

    public double Scale { get; private set; } = 1;

    public ResizeDialog(int baseWidth, int baseHeight, double scale)
    {
        InitializeComponent();
        _baseWidth = baseWidth;
        _baseHeight = baseHeight;
        CurrentText.Text = $"The image is {baseWidth} × {baseHeight} px before resizing.";
        SetFromScale(scale);
        Loaded += (_, _) => { PercentBox.Focus(); PercentBox.SelectAll(); };
    }

    private void SetFromScale(double scale)
    {
        _syncing = true;
        // "0.#" keeps at most one decimal, so a scale of 0.33333 shows as "33.3".
        PercentBox.Text = (scale * 100).ToString("0.#", CultureInfo.CurrentCulture);
        WidthBox.Text = Math.Max(1, (int)Math.Round(_baseWidth * scale)).ToString(CultureInfo.CurrentCulture);
        HeightBox.Text = Math.Max(1, (int)Math.Round(_baseHeight * scale)).ToString(CultureInfo.CurrentCulture);
        _syncing = false;
        Scale = scale;
        ShowResult();
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Without this check, a Checked event raised before PercentBox is assigned would throw
        // here.
        if (PercentBox == null)
        {
            return;
        }
        PercentBox.IsEnabled = ByPercent.IsChecked == true;
        WidthBox.IsEnabled = HeightBox.IsEnabled = BySize.IsChecked == true;
    }

    private void PercentBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text that fails to parse, or is zero or negative, leaves Scale and the other boxes as
        // they were.
        if (!_syncing && double.TryParse(PercentBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var percent) && percent > 0)
        {
            SyncFrom(percent / 100, PercentBox);
        }
    }

    private void WidthBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_syncing && int.TryParse(WidthBox.Text, out var width) && width > 0)
        {
            // With an 800 × 600 base, typing 400 gives a scale of 0.5, so the percent box shows
            // "50" and the height box shows "300".
            SyncFrom((double)width / _baseWidth, WidthBox);
        }
    }

    private void HeightBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_syncing && int.TryParse(HeightBox.Text, out var height) && height > 0)
        {
            SyncFrom((double)height / _baseHeight, HeightBox);
        }
    }

    /// <summary>Fill in the other two boxes, leaving the one being typed in alone.</summary>
    private void SyncFrom(double scale, TextBox source)
    {
        _syncing = true;
        // The box being typed in is never rewritten, so rounding cannot change the user's text
        // under the caret.
        if (source != PercentBox)
        {
            PercentBox.Text = (scale * 100).ToString("0.#", CultureInfo.CurrentCulture);
        }
        if (source != WidthBox)
        {
            WidthBox.Text = Math.Max(1, (int)Math.Round(_baseWidth * scale)).ToString(CultureInfo.CurrentCulture);
        }
        if (source != HeightBox)
        {
            HeightBox.Text = Math.Max(1, (int)Math.Round(_baseHeight * scale)).ToString(CultureInfo.CurrentCulture);
        }
        _syncing = false;
        Scale = scale;
        ShowResult();
    }

    private void ShowResult()
    {
        // These bounds are the 1% and 1000% named in the message below; a scale outside them
        // disables OK.
        var valid = Scale >= 0.01 && Scale <= 10;
        OkButton.IsEnabled = valid;
        ResultText.Text = valid
            ? $"Saved images will be {Math.Max(1, (int)Math.Round(_baseWidth * Scale))} × {Math.Max(1, (int)Math.Round(_baseHeight * Scale))} px."
            : "Choose between 1% and 1000%.";
    }

    private void Original_Click(object sender, RoutedEventArgs e)
        => SetFromScale(1);

    private void Ok_Click(object sender, RoutedEventArgs e)
        => DialogResult = true;
}
