/*
 * Builds the Avalonia controls used as cells in a row template, each bound by path to the row's
 * data context so that one builder serves every row. Each call returns a new control, and the
 * select-button builder also wires its click to the owning UcMultiDFU instance.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace Ava6627DFU
{
    public partial class UcMultiDFU : UserControl
    {
        private static class RowCellTemplates
        {
            public static Control BuildSelectCheckBox()
            {
                CheckBox checkBox = new CheckBox();
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(ViewModels.DownloadFile.IsSelected)));
                // The check box only mirrors IsSelected, and with hit testing off, clicks pass
                // through it and cannot toggle it directly.
                checkBox.IsHitTestVisible = false;
                checkBox.HorizontalAlignment = HorizontalAlignment.Center;
                return checkBox;
            }

            public static Control BuildSelectButtonPanel(UcMultiDFU owner)
            {
                StackPanel panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.HorizontalAlignment = HorizontalAlignment.Center;

                Button button = new Button();
                panel.Children.Add(button);
                // Binding to the resource observable, rather than reading the resource once, lets
                // the label follow later changes to the "BtnSelect" resource.
                button.Bind(ContentControl.ContentProperty, button.GetResourceObservable("BtnSelect"));
                button.FontSize = 11D;
                // Every row's button calls the same owner handler, so the Tag bound below is what
                // tells the rows apart.
                button.Click += owner.ButtonSelect_Click;
                button.Bind(Control.TagProperty, new Binding(nameof(ViewModels.DownloadFile.Name)));
                return panel;
            }

            public static Control BuildResponseCell()
            {
                // "DL.Response" is a nested path: the Response property of the row's DL object.
                return CreateBoundTextBlock("DL.Response");
            }

            public static Control BuildDlCell()
            {
                return CreateBoundTextBlock("DL");
            }

            public static Control BuildSpModeCell()
            {
                return CreateBoundTextBlock("SpMode");
            }

            public static Control BuildResultCell()
            {
                return CreateBoundTextBlock("Result");
            }

            public static Control BuildSnCell()
            {
                return CreateBoundTextBlock("SN");
            }

            public static Control BuildMidCell()
            {
                return CreateBoundTextBlock("MID");
            }

            public static Control BuildVidCell()
            {
                return CreateBoundTextBlock("VID");
            }

            public static Control BuildSnResponseCell()
            {
                return CreateBoundTextBlock("SnResponse");
            }

            public static Control BuildBidCell()
            {
                return CreateBoundTextBlock("BID");
            }

            /// <summary>
            /// The path resolves against the TextBlock's data context, so the same string works for
            /// every row.
            /// </summary>
            private static TextBlock CreateBoundTextBlock(string path)
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding(path));
                return textBlock;
            }
        }
    }
}
