using System;
using System.Windows.Forms;
using DaxscillaEditor;
using Microsoft.AnalysisServices.Tabular;

namespace DaxscillaDemo
{
    /// <summary>
    /// The host's part: a form with a docked editor over a small model.
    /// </summary>
    public static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var editor = new Daxscilla { Dock = DockStyle.Fill, Model = BuildModel() };
            editor.ApplyStyle(ScintillaTheme.DefaultLight);
            editor.Text = "CALCULATE ( [Sales Amount], 'Product'[Color] = \"Red\" )";

            var form = new Form { Text = "Daxscilla", Width = 800, Height = 400 };
            editor.CalltipPopupFunctionNameClick += (s, e) => form.Text = "Daxscilla - " + e.CalltipInfo.Function.Name;
            form.Controls.Add(editor);
            Application.Run(form);
        }

        public static Model BuildModel()
        {
            var product = new Table { Name = "Product" };
            product.Columns.Add(new Column { Name = "ProductKey", DataType = DataType.Int64 });
            product.Columns.Add(new Column { Name = "Color" });
            product.Columns.Add(new Column { Name = "Category" });

            var sales = new Table { Name = "Sales" };
            sales.Columns.Add(new Column { Name = "ProductKey", DataType = DataType.Int64 });
            sales.Columns.Add(new Column { Name = "Order Date", DataType = DataType.DateTime });
            sales.Columns.Add(new Column { Name = "Quantity", DataType = DataType.Int64 });
            sales.Columns.Add(new Column { Name = "Net Price", DataType = DataType.Decimal });
            sales.Measures.Add(new Measure { Name = "Sales Amount", Expression = "SUMX ( Sales, Sales[Quantity] * Sales[Net Price] )" });
            sales.Measures.Add(new Measure { Name = "Total Quantity", Expression = "SUM ( Sales[Quantity] )" });

            var model = new Model();
            model.Tables.Add(product);
            model.Tables.Add(sales);
            model.Relationships.Add(new SingleColumnRelationship { Name = "Sales-Product", FromColumn = sales.Columns["ProductKey"], ToColumn = product.Columns["ProductKey"] });
            return model;
        }
    }
}
