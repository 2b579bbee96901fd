/*
 * Shows a borderless splash window painted in a fixed 640×380 layout and scaled by the factor k,
 * which is read once at construction. The constructor loads the optional logo and version text
 * from the given root folder, ignoring any failure. It also starts a 30 ms timer that advances
 * fase and repaints only the bottom strip. Callers report progress through Estado, which repaints
 * at once, and closing the form stops the timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AvisaX
{
    // Ventana de carga de AvisaX: se muestra al arranque con el estado de la carga.
    class Inicio : Form
    {
        /// <summary>
        /// Stays null when the PNG is missing or fails to load, and OnPaint then skips the image.
        /// </summary>
        readonly Image logo;
        int fase = 0;                               // barrido de la barra de progreso
        readonly float k;
        string version = "";

        // API de DWM para esquinas redondeadas del marco
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr h, int atributo, ref int valor, int tam);

        // Paleta
        static readonly Color Fondo   = Color.FromArgb(255, 255, 255);
        static readonly Color Fondo2  = Color.FromArgb(233, 251, 245);
        static readonly Color Acento  = Color.FromArgb(18, 142, 111);
        static readonly Color Acento2 = Color.FromArgb(31, 181, 143);
        static readonly Color Suave   = Color.FromArgb(91, 107, 128);
        static readonly Color Texto   = Color.FromArgb(14, 26, 43);

        string estado = "Iniciando…";
        readonly System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer();

        public Inicio(string raiz)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            k = Programa.Escala();                      // factor DPI → ventana siempre en píxeles físicos
            // The client area is the logical size times k; for example, k = 1.25 gives 800×475
            // pixels.
            ClientSize = new Size((int)(640 * k), (int)(380 * k));
            ShowInTaskbar = true;
            DoubleBuffered = true;
            BackColor = Fondo;
            Text = "AvisaX";

            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // logo (opcional)
            try
            {
                string ruta = Path.Combine(raiz, @"app\static\img\avisax-256.png");
                // Reading all bytes first leaves the file unlocked, and the memory stream lives on
                // with the image, as GDI+ requires for images built from streams.
                if (File.Exists(ruta)) logo = Image.FromStream(new MemoryStream(File.ReadAllBytes(ruta)));
            }
            catch { }

            // versión
            try { version = "versión " + File.ReadAllText(Path.Combine(raiz, @"app\VERSION")).Trim(); }
            catch { }

            // animación
            reloj.Interval = 30;
            reloj.Tick += delegate
            {
                // Six units every 30 ms gives a 140-tick cycle of about 4.2 s. The bar spans
                // fase-200 to fase, so it slides in from the left, is fully shown from 200 to 640,
                // and has left by 840.
                fase = (fase + 6) % 840;
                // Only the bottom 5·k pixels are invalidated, which covers the scaled 4-unit bar
                // without repainting the whole window on every tick.
                Invalidate(new Rectangle(0, ClientSize.Height - (int)(5 * k), ClientSize.Width, (int)(5 * k)));
            };
            reloj.Start();
        }

        // Texto de fase que se pinta en la ventana.
        public string Estado
        {
            get { return estado; }
            // Update runs the pending paint immediately, so the new status appears even while the
            // caller keeps the UI thread busy.
            set { estado = value; Invalidate(); Update(); }
        }

        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try { int dwm = 2; DwmSetWindowAttribute(Handle, 33, ref dwm, 4); } catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping here keeps further ticks from invalidating a closed form.
            reloj.Stop();
            base.OnFormClosed(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // After this transform every coordinate is logical, so W and H must match the sizes
            // used for ClientSize.
            g.ScaleTransform(k, k);                     // el diseño se sigue dibujando en coordenadas 640×380
            int W = 640, H = 380;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (var bg = new LinearGradientBrush(new Rectangle(0, 0, W, H), Fondo2, Fondo, 35f))
                g.FillRectangle(bg, 0, 0, W, H);

            // anillos decorativos a la derecha
            for (int i = 0; i < 3; i++)
                using (var p = new Pen(Color.FromArgb(40 - i * 10, Acento2), 2f))
                    g.DrawEllipse(p, 430 - i * 28, 110 - i * 28, 120 + i * 56, 120 + i * 56);

            if (logo != null) g.DrawImage(logo, 440, 120, 100, 100);

            // nombre AvisaX
            using (var fT = new Font("Segoe UI Semibold", 44, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var bT = new SolidBrush(Texto))
            using (var bA = new SolidBrush(Acento))
            {
                var sf = StringFormat.GenericTypographic;
                g.DrawString("Avisa", fT, bT, 44, 128, sf);
                // Measuring with the same padding-free typographic format used for drawing places
                // the X exactly one unit after "Avisa".
                var sz = g.MeasureString("Avisa", fT, PointF.Empty, sf);
                g.DrawString("X", fT, bA, 44 + sz.Width + 1, 128, sf);
            }

            using (var fN = new Font("Segoe UI", 15, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var bS = new SolidBrush(Suave))
            {
                g.DrawString("Tus clientes y tus SMS, en un solo sitio", fN, bS, 44, 180);
                // estado fijo a la izquierda + versión a la derecha (no se solapan)
                g.DrawString(estado, fN, bS, 44, H - 46);
                var vSz = g.MeasureString(version, fN);
                // The version is right-aligned with a 24-unit margin; an empty version measures
                // near zero and draws nothing visible.
                g.DrawString(version, fN, bS, W - 24 - vSz.Width, H - 46);
                g.DrawString("Soluciones Ejemplo", fN, bS, 44, 205);
            }

            // barra de progreso indeterminada (barrido)
            using (var bF = new SolidBrush(Color.FromArgb(40, 14, 26, 43)))
                g.FillRectangle(bF, 0, H - 4, W, 4);
            using (var bB = new SolidBrush(Acento))
                g.FillRectangle(bB, fase - 200, H - 4, 200, 4);
        }
    }
}
