using System.Net.Mail;

namespace RalraVik.Windows
{
    /// <summary>The newer .NET members that the program calls and that net48 lacks, as extension members.</summary>
    static class NetFrameworkExtensions
    {
        extension(MailAddress)
        {
            public static bool TryCreate(string address, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MailAddress? result)
            {
                try { result = new MailAddress(address); }
                catch (FormatException) { result = null; }
                catch (ArgumentException) { result = null; }
                return result != null;
            }
        }

        extension(HttpRequestMessage request)
        {
            // net48's handler speaks HTTP/1.1 only, which is the exact version that the program asks for.
            public HttpVersionPolicy VersionPolicy { get => HttpVersionPolicy.RequestVersionExact; set { } }
        }

        extension(TextBox box)
        {
            /// <summary>A grey hint inside the box, shown while it is empty.</summary>
            public string PlaceholderText
            {
                get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
                set
                {
                    var hint = new Label { Text = value, Dock = DockStyle.Fill, ForeColor = Color.Gray, BackColor = Color.Transparent, Visible = box.TextLength == 0 };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
            }
        }
    }
}

namespace System.Net.Http
{
    public enum HttpVersionPolicy { RequestVersionOrLower, RequestVersionOrHigher, RequestVersionExact }
}
