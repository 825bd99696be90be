// Stand-in for the Windows certificate selection dialog (X509Certificate2UI in System.Security), which
// throws NotImplementedException under Mono. Built only outside Windows; a Windows Forms dialog that lists
// the certificates by subject and returns the chosen one, or none on Cancel.
using System.Linq;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// Only SingleSelection exists in this stub, while the System.Security enum also has
    /// MultiSelection.
    /// </summary>
    public enum X509SelectionFlag
    {
        SingleSelection
    }

    public static class X509Certificate2UI
    {
        /// <summary>
        /// The stub ignores selectionFlag and always returns at most one certificate, as the
        /// Windows dialog does for SingleSelection.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selection = new X509Certificate2Collection();
            using (Form dialog = new Form { Text = title, Width = 480, Height = 300, StartPosition = FormStartPosition.CenterScreen })
            {
                ListBox list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Subject" };
                list.Items.AddRange(certificates.Cast<object>().ToArray());
                if (list.Items.Count > 0)
                {
                    list.SelectedIndex = 0;
                }
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                dialog.Controls.Add(list);
                dialog.Controls.Add(buttons);
                dialog.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 40 });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog() == DialogResult.OK && list.SelectedItem != null)
                {
                    selection.Add((X509Certificate2)list.SelectedItem);
                }
            }
            return selection;
        }
    }
}
