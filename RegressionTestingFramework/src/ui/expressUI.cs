/*
 * Lays out five labelled text boxes and a Run button in a two-column table. A click passes the
 * five texts, as typed and in row order, to the add-in's RegTest_Click.
 */
using System;
using System.Windows.Forms;

namespace RegressionTestingFramework.ui
{
    /// <summary>
    /// The add-in's window: the original and the modified assembly, the class under test, the
    /// parameterized test's name and the output file, and a button that runs the analysis.
    /// </summary>
    public class expressUI : UserControl
    {
        private readonly RegTestingAddin addin;
        private readonly TextBox originalAssembly = new TextBox();
        private readonly TextBox modifiedAssembly = new TextBox();
        private readonly TextBox classUnderTest = new TextBox();
        private readonly TextBox putName = new TextBox();
        private readonly TextBox outputFile = new TextBox();
        private readonly Button run = new Button { Text = "Run" };

        public expressUI(IServiceProvider serviceProvider, RegTestingAddin addin)
        {
            this.addin = addin;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            // Labels get a fixed 150-pixel column, and the boxes take the rest of the width.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow(layout, "Original assembly", originalAssembly);
            AddRow(layout, "Modified assembly", modifiedAssembly);
            AddRow(layout, "Class under test", classUnderTest);
            AddRow(layout, "Parameterized test", putName);
            AddRow(layout, "Output file", outputFile);
            // Row 5 is the one below the rows that AddRow filled, 0 to 4.
            layout.Controls.Add(run, 1, 5);
            run.Click += Run_Click;
            Controls.Add(layout);
            Width = 500;
            Height = 220;
        }

        private static void AddRow(TableLayoutPanel layout, string label, TextBox box)
        {
            // Each row adds two controls, so half the count is the next free row: 0 on the first
            // call, 4 on the fifth, as long as nothing else joins the layout first.
            int row = layout.Controls.Count / 2;
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            box.Dock = DockStyle.Fill;
            box.Name = label;
            layout.Controls.Add(box, 1, row);
        }

        private void Run_Click(object sender, EventArgs e)
        {
            addin.RegTest_Click(originalAssembly.Text, modifiedAssembly.Text, classUnderTest.Text, putName.Text, outputFile.Text);
        }
    }
}
