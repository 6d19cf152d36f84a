// Stands in for the .NET Framework certificate dialog (X509Certificate2UI in System.Security.dll),
// which Mono leaves unimplemented: a plain Windows Forms dialog.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag
    {
        SingleSelection,
        MultiSelection
    }

    public static class X509Certificate2UI
    {
        /// <summary>Returns the certificates the user chose, or none on Cancel or close.</summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates,
            string title, string message, X509SelectionFlag selectionFlag)
        {
            var list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection
            };
            list.Columns.Add("Subject", 250);
            list.Columns.Add("Issuer", 200);
            list.Columns.Add("Valid to", 120);
            foreach (var certificate in certificates)
            {
                list.Items.Add(new ListViewItem(new[]
                    {certificate.Subject, certificate.Issuer, certificate.NotAfter.ToString()}) {Tag = certificate});
            }

            var ok = new Button {Text = "OK", DialogResult = DialogResult.OK};
            var cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel};
            var buttons = new FlowLayoutPanel {Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35};
            buttons.Controls.AddRange(new Control[] {cancel, ok});

            var chosen = new X509Certificate2Collection();
            using (var form = new Form {Text = title, Width = 600, Height = 300, AcceptButton = ok, CancelButton = cancel})
            {
                form.Controls.AddRange(new Control[] {list, new Label {Text = message, Dock = DockStyle.Top}, buttons});
                if (form.ShowDialog() == DialogResult.OK)
                {
                    foreach (ListViewItem item in list.SelectedItems)
                    {
                        chosen.Add((X509Certificate2) item.Tag);
                    }
                }
            }

            return chosen;
        }
    }
}
