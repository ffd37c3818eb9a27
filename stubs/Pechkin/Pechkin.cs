// Stand-in for Pechkin and Pechkin.Synchronized (not served by any registry): only the members that
// DocumentConversion calls. The conversion is done by Debian's wkhtmltopdf, HTML on stdin and the PDF
// on stdout; switches that its build does not support are only warned about by wkhtmltopdf.
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Pechkin
{
    public class ObjectConfig
    {
        internal readonly List<string> Args = new List<string>();

        ObjectConfig Switch(bool on, string yes, string no)
        {
            Args.Add(on ? yes : no);
            return this;
        }

        public ObjectConfig SetLoadImages(bool load) { return Switch(load, "--images", "--no-images"); }
        public ObjectConfig SetPrintBackground(bool print) { return Switch(print, "--background", "--no-background"); }
        public ObjectConfig SetScreenMediaType(bool screen) { return Switch(screen, "--no-print-media-type", "--print-media-type"); }
        public ObjectConfig SetCreateExternalLinks(bool create) { return Switch(create, "--enable-external-links", "--disable-external-links"); }
        public ObjectConfig SetAllowLocalContent(bool allow) { return Switch(allow, "--enable-local-file-access", "--disable-local-file-access"); }
    }

    public class GlobalConfig
    {
        internal readonly List<string> Args = new List<string>();

        static string Millimetres(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture) + "mm";
        }

        /// <summary>Margins are in hundredths of an inch.</summary>
        public GlobalConfig SetMargins(Margins margins)
        {
            Args.AddRange(new[] {
                "--margin-left", Millimetres(margins.Left * 0.254), "--margin-right", Millimetres(margins.Right * 0.254),
                "--margin-top", Millimetres(margins.Top * 0.254), "--margin-bottom", Millimetres(margins.Bottom * 0.254) });
            return this;
        }

        /// <summary>A4Extra has no wkhtmltopdf name and goes as its size, 236 x 322 mm.</summary>
        public GlobalConfig SetPaperSize(PaperKind kind)
        {
            if (kind == PaperKind.A4Extra)
                Args.AddRange(new[] { "--page-width", "236mm", "--page-height", "322mm" });
            else
                Args.AddRange(new[] { "--page-size", kind.ToString() });
            return this;
        }
    }
}

namespace Pechkin.Synchronized
{
    public class SynchronizedPechkin
    {
        static readonly object converting = new object();
        readonly GlobalConfig global;

        public SynchronizedPechkin(GlobalConfig global)
        {
            this.global = global;
        }

        public byte[] Convert(ObjectConfig config, string html)
        {
            var args = new List<string> { "--quiet", "--encoding", "utf-8" };
            args.AddRange(global.Args);
            args.AddRange(config.Args);
            args.Add("-");
            args.Add("-");
            var start = new ProcessStartInfo("wkhtmltopdf", string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            lock (converting)
            using (var process = Process.Start(start))
            {
                var input = Task.Run(() =>
                {
                    using (var stdin = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
                        stdin.Write(html);
                });
                var pdf = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(pdf);
                input.Wait();
                process.WaitForExit();
                if (process.ExitCode != 0 && pdf.Length == 0)
                    throw new IOException("wkhtmltopdf exited with code " + process.ExitCode);
                return pdf.ToArray();
            }
        }
    }
}
