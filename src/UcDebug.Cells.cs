/*
 * Builds the row cells of a table-like view: an action cell with Select and Read buttons, plus
 * text cells for Value and Description. Every control binds to properties of its inherited data
 * context, so one set of cells works for any row.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;

namespace Ava6627DFU;

public partial class UcDebug : UserControl
{
    private Control CreateActionCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var buttonSelect = new Button();
        panel.Children.Add(buttonSelect);
        // Content comes from the BtnSelect resource as an observable, so the label updates if that
        // resource changes.
        buttonSelect.Bind(ContentControl.ContentProperty, buttonSelect.GetResourceObservable("BtnSelect"));
        buttonSelect.FontSize = 11;
        buttonSelect.Click += ButtonSelect_Click;
        // Tag holds the row's Name, so the click handler's sender carries which row was clicked.
        buttonSelect.Bind(Control.TagProperty, new Binding("Name"));
        // Enabled state comes from comparing Name with "EFUSE" through the NotEqualConverter
        // resource. If that resource is absent, the "as" cast gives a null converter.
        buttonSelect.Bind(InputElement.IsEnabledProperty, new Binding("Name")
        {
            Converter = this.FindResource("NotEqualConverter") as IValueConverter,
            ConverterParameter = "EFUSE"
        });

        var buttonRead = new Button();
        panel.Children.Add(buttonRead);
        buttonRead.Bind(ContentControl.ContentProperty, buttonRead.GetResourceObservable("BtnRead"));
        buttonRead.FontSize = 11;
        buttonRead.Click += ButtonRead_Click;
        buttonRead.Bind(Control.TagProperty, new Binding("Name"));

        return panel;
    }

    private static Control CreateValueCell() => CreateTextCell("Value");

    private static Control CreateDescriptionCell() => CreateTextCell("Description");

    /// <summary>
    /// The path resolves against the data context the text block receives.
    /// </summary>
    private static Control CreateTextCell(string path)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }
}
