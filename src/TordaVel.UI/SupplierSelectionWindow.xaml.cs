namespace TordaVel.UI;

using System.Windows;
using TordaVel.UI.Services;

/// <summary>
/// Collects the supplier used when creating a quotation.
/// </summary>
public partial class SupplierSelectionWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SupplierSelectionWindow"/> class.
    /// </summary>
    /// <param name="suppliers">The available suppliers.</param>
    /// <param name="currentSelection">The current selection.</param>
    public SupplierSelectionWindow(
        IReadOnlyCollection<SupplierSelection> suppliers,
        SupplierSelection currentSelection)
    {
        this.InitializeComponent();
        // Owned by the main window so it stays in front of it.
        this.Owner = Application.Current.MainWindow;
        this.SupplierComboBox.ItemsSource = suppliers;
        // Falls back to the first supplier when the current id is not in the list. An empty list
        // makes First() throw, so callers must pass at least one supplier.
        this.SupplierComboBox.SelectedItem =
            suppliers.FirstOrDefault(item => item.SupplierId == currentSelection.SupplierId)
            ?? suppliers.First();
    }

    /// <summary>
    /// Gets the selected supplier.
    /// </summary>
    public SupplierSelection? SelectedSupplier { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        this.SelectedSupplier = this.SupplierComboBox.SelectedItem as SupplierSelection;
        // With no selection, DialogResult false still closes the dialog.
        this.DialogResult = this.SelectedSupplier is not null;
    }
}
