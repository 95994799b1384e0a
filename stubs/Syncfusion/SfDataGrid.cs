// Stand-in del SfDataGrid de Syncfusion: una grilla de WPF (DataGrid) hace el trabajo; aquí solo
// están los miembros que usan el código y el XAML de Lanbedex.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.Grid;

public class GridColumn
{
    public string MappingName { get; set; } = "";
    public string? HeaderText { get; set; }
    /// <summary>Lo que se muestra, si no es el valor tal cual (por ejemplo, con un convertidor).</summary>
    public BindingBase? DisplayBinding { get; set; }
}

public class GridTextColumn : GridColumn;

public class GridTemplateColumn : GridColumn
{
    public DataTemplate? CellTemplate { get; set; }
}

public sealed class SortColumnDescription
{
    public string ColumnName { get; set; } = "";
    public ListSortDirection SortDirection { get; set; }
}

public sealed class GridSortColumnsChangedEventArgs : EventArgs;

public class SfDataGrid : ContentControl
{
    private readonly DataGrid _grilla = new() { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };

    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource),
        typeof(IEnumerable), typeof(SfDataGrid), new PropertyMetadata(null, (d, e) => ((SfDataGrid)d).CambiarOrigen((IEnumerable?)e.NewValue)));

    public SfDataGrid()
    {
        Content = _grilla;
        Columns.CollectionChanged += (_, e) =>
        {
            foreach (GridColumn c in e.NewItems ?? Array.Empty<GridColumn>())
            {
                DataGridColumn columna = c is GridTemplateColumn t
                    ? new DataGridTemplateColumn { CellTemplate = t.CellTemplate }
                    : new DataGridTextColumn { Binding = c.DisplayBinding ?? new Binding(c.MappingName) };
                columna.Header = c.HeaderText ?? c.MappingName;
                columna.SortMemberPath = c.MappingName;
                _grilla.Columns.Add(columna);
            }
        };
        // El orden que aplica la grilla al hacer clic en una columna se refleja aquí.
        ((INotifyCollectionChanged)_grilla.Items.SortDescriptions).CollectionChanged += (_, _) =>
        {
            SortColumnDescriptions.Clear();
            foreach (var d in _grilla.Items.SortDescriptions)
                SortColumnDescriptions.Add(new SortColumnDescription { ColumnName = d.PropertyName, SortDirection = d.Direction });
            SortColumnsChanged?.Invoke(this, new GridSortColumnsChangedEventArgs());
        };
    }

    // Como la grilla real, el orden se conserva al cambiar de origen (la de WPF lo borra).
    private void CambiarOrigen(IEnumerable? origen)
    {
        var orden = SortColumnDescriptions.ToList();
        _grilla.ItemsSource = origen;
        foreach (var d in orden)
        {
            foreach (var c in _grilla.Columns.Where(c => c.SortMemberPath == d.ColumnName))
                c.SortDirection = d.SortDirection;
            _grilla.Items.SortDescriptions.Add(new SortDescription(d.ColumnName, d.SortDirection));
        }
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public bool AutoGenerateColumns
    {
        get => _grilla.AutoGenerateColumns;
        set => _grilla.AutoGenerateColumns = value;
    }

    public object? SelectedItem => _grilla.SelectedItem;
    public ObservableCollection<GridColumn> Columns { get; } = [];
    public ObservableCollection<SortColumnDescription> SortColumnDescriptions { get; } = [];
    public event EventHandler<GridSortColumnsChangedEventArgs>? SortColumnsChanged;
}
