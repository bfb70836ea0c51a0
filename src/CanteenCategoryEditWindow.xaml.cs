/*
 * Backs the category editor, a modal dialog of the canteen till. It prefills from an existing
 * category, checks the name and leaves an UpsertCanteenCategoryRequestDto in Result. It reports its
 * outcome through DialogResult and Result, which the caller reads after the window closes.
 */
using System.Windows;

namespace MitaRix.CanteenPos;

public partial class CanteenCategoryEditWindow : Window
{
    public UpsertCanteenCategoryRequestDto? Result { get; private set; }
    /// <summary>
    /// Null when the window was opened for a new category; otherwise it holds the Id of the
    /// category being edited, so the caller can tell a create from an update.
    /// </summary>
    public Guid? CategoryId { get; }

    public CanteenCategoryEditWindow(CanteenCategoryDto? existing = null)
    {
        InitializeComponent();
        CategoryId = existing?.Id;

        if (existing != null)
        {
            TxtTitle.Text = "Kategoriyi Düzenle";
            TxtName.Text = existing.Name;
            TxtDisplayOrder.Text = existing.DisplayOrder.ToString();
            TxtIcon.Text = existing.Icon ?? "";
            ChkActive.IsChecked = existing.IsActive;
        }

        Loaded += (_, _) => TxtName.Focus();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        var name = TxtName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            TxtStatus.Text = "Kategori adı zorunludur.";
            StatusBox.Visibility = Visibility.Visible;
            return;
        }

        // A blank or non-numeric order is not rejected: TryParse leaves order at 0, so "abc" saves
        // as display order 0.
        int.TryParse(TxtDisplayOrder.Text, out var order);

        // Icon becomes null when its box is blank, so whitespace is never sent. Result is set only
        // on a valid save, so it stays null after a cancel.
        Result = new UpsertCanteenCategoryRequestDto
        {
            Name = name,
            DisplayOrder = order,
            Icon = string.IsNullOrWhiteSpace(TxtIcon.Text) ? null : TxtIcon.Text.Trim(),
            IsActive = ChkActive.IsChecked == true,
        };
        DialogResult = true;
        Close();
    }
}
