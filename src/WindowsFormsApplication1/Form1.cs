/*
 * Runs a full-screen Mandelbrot zoom that exits on input. A background thread computes an escape
 * count for each pixel, maps the counts to colours through palette tables, and hands each finished
 * row or frame to the UI thread through Invoke. After the first frame it repeatedly picks a window
 * a quarter of the screen in area, either at random or by mouse click, and doubles the
 * magnification, reusing every other pixel of the previous frame. Mouse movement, clicks and most
 * keys close the application unless mouse mode is on; a few keys toggle the status text, switch
 * modes, restart, lift the zoom limit or save the image. The fields Guesses, tX, tY, AllowMouse
 * and MaxZoom are shared between the UI handlers and the worker thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace WindowsFormsApplication1
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Worker thread that runs Mandelloop; it is marked as background in Form1_Shown so it does
        /// not keep the process alive once Application.Exit closes the form.
        /// </summary>
        private Thread Processor;
        /// <summary>
        /// Rows of Width*3 bytes in blue, green, red order, Format24bppRgb without row padding;
        /// written by the worker thread and read by SetImage on the UI thread.
        /// </summary>
        private byte[] Buffer;
        /// <summary>
        /// Screen that the form is stretched over in Form1_Shown; its size fixes Width and Height,
        /// and so the size of every per-pixel buffer.
        /// </summary>
        private Screen Screen;
        /// <summary>
        /// Set only by the m key and never cleared here; it turns mouse moves, clicks and other
        /// keys from exit triggers into zoom-target selection and a hint.
        /// </summary>
        private bool AllowMouse;
        /// <summary>
        /// Most recent full frame from the parameterless SetImage; cropped zoom previews do not
        /// replace it, so the i key always saves a complete image.
        /// </summary>
        private Image LastImage;
        
        private int Limit = 1000;           // largest iteration count
        private int MaxZoom = 20;           // maximum zoom factor (-1 == infinite)
        /// <summary>
        /// MinSet and MaxSet bound how many in-set pixels (count reaching Limit) a candidate window
        /// must hold before random zooming accepts it.
        /// </summary>
        private int MinSet = 300;
        private int MaxSet = 100000;
        private double RadiusSquared = 30;  // escape value squared
        private int tX, tY;                 // next zoom target
        /// <summary>
        /// Also a signal between threads: 0 means the worker waits for a click, 1 is set by a
        /// click, -1 is set by the r key to abort the zoom run, and above 100 means random picking
        /// gave up.
        /// </summary>
        private int Guesses;                // mouse target retry count
        private int iCloseIn = 10;          // number of mousemove events to ignore
        /// <summary>
        /// Counts down once per mouse move; timer1 resets it to iCloseIn, so only iCloseIn moves
        /// between two ticks close the form.
        /// </summary>
        private int CloseIn = 10;
        private int ColourStep = 1;         // rate the bands of colour flow through
        /// <summary>
        /// Holds the stride-padded pixels of the latest crop in SetImage(int,int,int,int); it is
        /// reallocated on each call.
        /// </summary>
        private byte[] Buffer2;             // temp buffer

        /// <summary>
        /// Picks the last non-primary screen listed in Screen.AllScreens, falling back to the
        /// primary screen when there is only one monitor.
        /// </summary>
        public Form1()
        {
            Screen = Screen.PrimaryScreen;
            foreach (Screen scr in Screen.AllScreens)
                if (!scr.Primary)
                    Screen = scr;
            InitializeComponent();
        }
        
        /// <summary>
        /// Lets a caller choose the target screen directly instead of the automatic pick.
        /// </summary>
        public Form1(Screen Screen) 
        {
            this.Screen = Screen;
            InitializeComponent();
        }


        private void Form1_Shown(object sender, EventArgs e)
        {
            // Bounds must be set before Buffer is sized, because Width and Height are read from
            // the form and must equal the screen size for the per-pixel arrays to match.
            Bounds = Screen.Bounds;
            Buffer = new byte[Width * Height * 3];

            // The worker starts only once the form is shown and sized, since Mandelloop sizes its
            // own arrays from Width and Height; BelowNormal priority keeps the UI thread
            // responsive while it computes.
            Processor = new Thread(this.Mandelloop);
            Processor.Priority = ThreadPriority.BelowNormal;
            Processor.IsBackground = true;
            Processor.Start();
            Cursor.Hide();
        }

        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            // Exits on the move that brings the countdown to zero or below; with the defaults,
            // that is the tenth move since the last timer tick.
            if (--CloseIn <= 0)
            {
                if (!AllowMouse)
                {
                    Trace.WriteLine("Mouse exit.");
                    Application.Exit();
                }
            }
        }

        private void Form1_KeyPress(object sender, KeyPressEventArgs e)
        {
            // ToLower makes the command keys case-insensitive; any other key ends the program
            // unless mouse mode is on.
            switch (Char.ToLower(e.KeyChar))
            {
                case 's':
                    Status.Visible = !Status.Visible;
                    Status.Refresh();
                    break;
                case 'm':
                    AllowMouse = true;
                    Cursor.Show();
                    break;
                case 'r':
                    // The worker checks for -1 every fourth row of a zoom frame, and -1 also ends
                    // its wait for a click, so the zoom run stops and a fresh full view starts.
                    Guesses = -1;
                    break;
                case 'z':
                    // A negative MaxZoom makes the zoom loop condition r < MaxZoom || MaxZoom < 0
                    // true on every pass, so zooming continues until a restart.
                    MaxZoom = -1;
                    UpdateStatus("Maximum zoom is infinite");
                    break;
                case 'i':
                    // Saves the last full frame, not the crop currently shown, as a PNG in the
                    // common application data folder, named with the local time to the second.
                    LastImage.Save(Path.Combine(
                        Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData
                        ), "mandelbrot " +
                        DateTime.Now.ToString("yyyyMMddHHmmss") + ".png"));
                    break;
                default:
                    if (AllowMouse)
                        UpdateStatus("Press ALT+F4 to exit.");
                    else
                    {
                        Trace.WriteLine("Keypress exit.");
                        Application.Exit();
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on the UI thread; the worker reaches it through Invoke with dUpdateStatus. Refresh
        /// repaints the label at once instead of waiting for the next paint.
        /// </summary>
        public void UpdateStatus(string msg)
        { 
            Status.Text = msg;
            Status.Refresh();
        }


        /// <summary>
        /// Runs on the Processor thread for the life of the form: it loads settings, builds the
        /// palette, then loops forever, rendering a full view and zooming into it step by step. All
        /// drawing goes through Invoke, so the UI thread copies Buffer while the worker is blocked.
        /// </summary>
        public void Mandelloop()
        {
            // iter holds the escape count of each pixel in row-major order; copy receives a
            // snapshot of the previous frame before each zoom step.
            int[] iter = new int[Width * Height];
            int[] copy = new int[Width * Height];

            
                int ix = 0; // iteration counter
                int ti, tj; // general counters

            // Load bounding colour settings up from file >>>------------------
            StreamReader SR = null;
            // The seven lines are read in this fixed order; a missing file or a line that fails to
            // parse stops reading, keeping the values already read and leaving the rest at their
            // defaults.
            try
            {
                SR = new StreamReader(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\mandelzoom.ini");
                Limit = int.Parse(SR.ReadLine());
                MaxZoom = int.Parse(SR.ReadLine());
                MinSet = int.Parse(SR.ReadLine());
                MaxSet = int.Parse(SR.ReadLine());
                RadiusSquared = double.Parse(SR.ReadLine());
                // Both the reset value and the live countdown take the file's value, so the first
                // interval uses it too.
                iCloseIn = CloseIn = int.Parse(SR.ReadLine());
                ColourStep = int.Parse(SR.ReadLine());
            }
            catch
            { }
            finally
            {
                try
                {
                    SR.Close();
                }
                catch
                { }
            }

            // Construct bounding colours in tables
            byte[] red = new byte[Limit + 1];
            byte[] grn = new byte[Limit + 1];
            byte[] blu = new byte[Limit + 1];

            // Each table has Limit+1 entries so that a count of Limit, meaning the point never
            // escaped, is a valid index; entry Limit is never written and stays 0, which draws the
            // set black.
            ix = 0;
            // The first pass starts with a dark-to-full blue ramp; the palette then cycles blue,
            // cyan, green, yellow, red and purple, with each shade repeated ColourStep times,
            // until Limit entries are filled. With Limit 1000 and ColourStep 1, entries 0-191 are
            // the blue ramp, 192-446 run blue to cyan, 447-701 cyan to green, 702-956 green to
            // yellow, and 957-999 start fading yellow toward red.
            do                      // iter steps
            {
                // The ramp from blue 64 appears only on the first pass; later cycles begin
                // straight at blue to cyan.
                if (ix == 0)
                {
                    for (ti = 64; ti < 256; ti++)
                    {
                        for (tj = 0; tj < ColourStep; tj++)
                        {
                            red[ix] = 0;
                            grn[ix] = 0;
                            blu[ix] = (byte)ti;
                            if (++ix >= Limit)
                            {
                                // Forcing ti past its bound ends the outer for as well, and the
                                // check that follows then leaves the do-while; the same pattern
                                // repeats in every band below.
                                ti = 256;
                                break;
                            }
                        }
                    }
                    if (ix >= Limit) break;
                }
                for (ti = 1; ti < 256; ti++) // blue to cyan
                {
                    for (tj = 0; tj < ColourStep; tj++)
                    {
                        red[ix] = 0;
                        grn[ix] = (byte)ti;
                        blu[ix] = 255;
                        if (++ix >= Limit)
                        {
                            ti = 256;
                            break;
                        }
                    }
                }
                if (ix >= Limit) break;
                for (ti = 255; ti > 0; ti--) // cyan to green
                {
                    for (tj = 0; tj < ColourStep; tj++)
                    {
                        red[ix] = 0;
                        grn[ix] = 255;
                        blu[ix] = (byte)ti;
                        if (++ix >= Limit)
                        {
                            ti = 0;
                            break;
                        }
                    }
                }
                if (ix >= Limit) break;
                for (ti = 1; ti < 256; ti++) // green to yellow
                {
                    for (tj = 0; tj < ColourStep; tj++)
                    {
                        red[ix] = (byte)ti;
                        grn[ix] = 255;
                        blu[ix] = 0;
                        if (++ix >= Limit)
                        {
                            ti = 256;
                            break;
                        }
                    }
                }
                if (ix >= Limit) break;
                for (ti = 255; ti > 0; ti--) // yellow to red
                {
                    for (tj = 0; tj < ColourStep; tj++)
                    {
                        red[ix] = 255;
                        grn[ix] = (byte)ti;
                        blu[ix] = 0;
                        if (++ix >= Limit)
                        {
                            ti = 0;
                            break;
                        }
                    }
                }
                if (ix >= Limit) break;
                // This band runs 256 steps where the others run 255, so one full cycle is 1276
                // entries times ColourStep.
                for (ti = 0; ti < 256; ti++) // red to purple
                {
                    for (tj = 0; tj < ColourStep; tj++)
                    {
                        red[ix] = 255;
                        grn[ix] = 0;
                        blu[ix] = (byte)ti;
                        if (++ix >= Limit)
                        {
                            ti = 256;
                            break;
                        }
                    }
                }
            } while (ix < Limit);



            // Each pass of this loop starts over from the full view; control comes back here when
            // a zoom run ends by MaxZoom, by a failed random search or by the r key.
            for(;;){ //main loop - infinite
            // Start top left corner
            double T = -2.0f;
            // The view spans -2 to 2 on the imaginary axis over Height pixels, with the real axis
            // scaled by the aspect ratio. For 1920x1080, W = 4/1079 ≈ 0.003707 and L ≈ -3.556, so
            // the real axis spans about -3.556 to 3.556.
            double L = -2.0 * Width / Height;
            double W = 4.0 / (Height - 1);
            Random rnd = new Random();
            

                int py, px; // row counters
                int i, j;
                int mi, mj; // mirror counters
                double zI2, zR2, zAbs2;
                double zI = 0, zR = 0, zRzI2;
                double aI = T, aR = L;
                int r;
                double ScreenProgress;
                int sT, sL, sW, sH;
                int x, y;

                //getting a equal pixel to real, imaginary sizes, biasing to width so we can have wide view
                Trace.WriteLine("Frame starting @ " + aR.ToString() + ", " + aI.ToString());

                ix = 0;
                j = -1;
                // mi and mj start one row past the end, so subtracting two rows before each row
                // lands them just before the mirrored row: for row 0, ++mi gives Width*(Height-1),
                // the first pixel of the last row, and ++mj gives its first byte.
                mi = Width * (Height + 1)-1;
                mj = mi * 3 + 2;
                // Only the top half is iterated; because W makes the rows run exactly from -2 to
                // 2, row Height-1-py lies at -aI of row py, and the set's symmetry about the real
                // axis lets each result be copied there.
                for (py = 0; py < Height / 2; py++)
                {
                    aR = L;
                    mi -= (Width * 2);
                    mj -= (Width * 6);
                    for (px = 0; px < Width; px++)
                    {
                        zI = aI;
                        zR = aR;

                        iter[ix] = 0;
                        // Escape-time iteration z = z² + a, starting from z = a; it stops when
                        // |z|² reaches RadiusSquared or the count reaches Limit, so the count lies
                        // in 0..Limit and indexes the palette directly.
                        for (;;)
                        {
                            zI2 = zI * zI;
                            zR2 = zR * zR;
                            zAbs2 = zI2 + zR2;

                            if (zAbs2 >= RadiusSquared)
                                break;


                            zRzI2 = zR * zI * 2;
                            zR = zR2 - zI2 + aR;
                            zI = zRzI2 + aI;

                            if (++iter[ix] >= Limit)
                                break;
                        }
                        Buffer[++j] = blu[iter[ix]];
                        Buffer[++j] = grn[iter[ix]];
                        Buffer[++j] = red[iter[ix]];

                        iter[++mi] = iter[ix++]; // mirror in x axis

                        Buffer[++mj] = blu[iter[mi]];
                        Buffer[++mj] = grn[iter[mi]];
                        Buffer[++mj] = red[iter[mi]];

                        aR += W;
                    }
                    aI += W;
                    //refresh frame after finishing each row
                    try
                    {
                        // Invoke blocks until SetImage has copied Buffer on the UI thread, so the
                        // worker cannot write the next row during the copy; any exception is only
                        // traced and rendering goes on.
                        this.Invoke(new dSetImage(SetImage));
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.Message);
                    }
                }

                Trace.WriteLine("Frame complete @ " + aR.ToString() + ", " + aI.ToString());

                // Zoom into the random spot selected, half screen per stage
                for (r = 0; r >= 0 && (r < MaxZoom || MaxZoom < 0); r++)
                {
                    // Pass r = 0 only redraws the frame just computed; each later pass halves W,
                    // zooming 2x per axis, so MaxZoom 20 gives 19 zoom steps.
                    if (r > 0)
                    {
                        int t = 0;

                        Trace.Write("Picking zoom parameters... ");

                        Guesses = 0;
                        if (!AllowMouse)
                        {
                            // The random top-left corner falls in the top-left quarter of the
                            // screen, so a Width/2 by Height/2 window stays on screen; the window
                            // is accepted when its count of pixels at Limit lies within
                            // MinSet..MaxSet, and t starts at 0 to enter the loop.
                            while (t < MinSet || t > MaxSet)
                            {
                                t = 0;
                                tX = (int)(rnd.NextDouble() * Width * 0.5);
                                tY = (int)(rnd.NextDouble() * Height * 0.5);
                                for (ti = 0; ti < (Height / 2); ti++)
                                {
                                    // i starts one before the window's row, so the ++i in the
                                    // inner loop walks exactly Width/2 pixels.
                                    i = (tY + ti) * Width + tX - 1;
                                    for (tj = 0; tj < (Width / 2); tj++)
                                        if (iter[++i] >= Limit)
                                            t++;
                                }

                                // after too many failures, give up and restart
                                if (++Guesses > 100)
                                {
                                    this.Invoke(new dUpdateStatus(UpdateStatus),
                                        "Couldn't find good area to zoom in to. Restarting.");
                                    // After 101 rejected windows, this break leaves Guesses at
                                    // 101, which the check below turns into the end of the zoom
                                    // run.
                                    break;
                                }
                            }
                        }
                        else
                        {
                            this.Invoke(new dUpdateStatus(UpdateStatus), 
                                "Please select a location to zoom.");

                            while (Guesses == 0) Thread.Sleep(50);
                        }

                        // Leaving the zoom loop returns to the outer loop, which recomputes the
                        // full view.
                        if (Guesses > 100) break;

                        x = tX;
                        y = tY;
                        // The window's top-left pixel becomes the new origin, and halving W
                        // spreads the window's Width/2 pixels across the full screen width, giving
                        // 2x magnification per axis.
                        aR =
                            L = (L + (x * W));
                        aI =
                            T = (T + (y * W));
                        W *= 0.5f;



                        Trace.WriteLine("...done");
                        Trace.WriteLine("Frame starting @ " + aR.ToString() + ", " + aI.ToString());
                        ix = 0;
                        // j points one before old pixel (x, y) in the snapshot, which is the
                        // source of the first copied pixel.
                        j = y * Width + x - 1;
                        // in place stepping would introduce blocky artifacts as it drills in pixel by pixel.
                        copy = (int[])iter.Clone();

                        // even rows reuse alternate pixels of the previous frame, odd rows are computed in full
                        for (ti = 0; ti < Height; ti += 2)
                        {
                            // Even row ti lies at T + ti*W, exactly on old row y + ti/2, so its
                            // even pixels are old pixels (x + tj/2, y + ti/2). With Width 8, old
                            // pixels x..x+3 fill new columns 0, 2, 4 and 6, while columns 1, 3, 5
                            // and 7 are computed at L+W, L+3W, L+5W and L+7W.
                            aR = L + W;

                            // Even pixels of even rows are copied from the previous frame, where
                            // they land exactly on the old grid, and only odd pixels are computed,
                            // so aR starts one pixel in and steps two new pixel widths per pair.
                            for (tj = 0; tj < Width; tj += 2, ix++, aR += (W + W))
                            {
                                zI = aI;
                                zR = aR;
                                // Copies one old count, then advances ix to compute the odd pixel
                                // beside it; the ix++ in the loop header moves past that pair.
                                iter[ix] = copy[++j];
                                iter[++ix] = 0;
                                for (;;)
                                {
                                    zI2 = zI * zI;
                                    zR2 = zR * zR;
                                    zAbs2 = zI2 + zR2;
                                    if (zAbs2 >= RadiusSquared)
                                        break;

                                    zRzI2 = zR * zI * 2;
                                    zR = zR2 - zI2 + aR;
                                    zI = zRzI2 + aI;

                                    if (++iter[ix] >= Limit)
                                        break;
                                }
                            }
                            // The row loop advanced j by Width/2, and this adds the rest of an old
                            // row, so j lands just before pixel (x, next old row).
                            j += Width / 2; // skip to the next source row
                            aI += W;
                            aR = L;

                            // Odd rows fall halfway between old rows and are computed in full.
                            for (tj = 0; tj < Width; aR += W, ix++, tj++)
                            {
                                zI = aI;
                                zR = aR;
                                iter[ix] = 0;
                                for (;;)
                                {
                                    zI2 = zI * zI;
                                    zR2 = zR * zR;
                                    zAbs2 = zI2 + zR2;
                                    if (zAbs2 >= RadiusSquared)
                                        break;

                                    zRzI2 = zR * zI * 2;
                                    zR = zR2 - zI2 + aR;
                                    zI = zRzI2 + aI;

                                    if (++iter[ix] >= Limit)
                                        break;
                                }
                            }
                            aI += W;
                            // Every fourth row, the previous image is shown cropped: as
                            // ScreenProgress runs from 0 toward 1, the crop shrinks from the full
                            // screen toward the chosen window, and the form's stretched background
                            // enlarges it, animating the zoom while Buffer still holds the old
                            // frame. For 1920x1080 with x=400 and y=200 at ti=540, progress is 0.5
                            // and the crop is top 100, left 200, 1440 by 810.
                            if ((ti & 3) == 0)
                            {
                                ScreenProgress = (double)ti / Height;
                                sT = (int)(y * ScreenProgress);
                                sL = (int)(x * ScreenProgress);
                                sW = (int)(Width * (2 - ScreenProgress) / 2);
                                sH = (int)(Height * (2 - ScreenProgress) / 2);
                                try
                                {
                                    this.Invoke(new dSetImage2(this.SetImage), 
                                        sT, sL, sW,sH);
                                } 
                                catch(Exception e) 
                                {
                                    Trace.WriteLine(e.Message);
                                }
                                // The status shows 4 raised to the completed steps plus the
                                // frame's progress; for example, r = 3 halfway through shows 4^2.5
                                // = 32 as step 4.
                                this.Invoke(new dUpdateStatus(UpdateStatus), new Object[]
                                {"Zoom factor = x" +
                                Math.Pow(4, r - 1 + ScreenProgress).ToString("#,#") +
                                " (step " + ((r + 1).ToString()) + ")"});

                                if (Guesses == -1)
                                {
                                    // Setting r to -2 ends the zoom loop, whatever MaxZoom is,
                                    // because r++ leaves it negative.
                                    r = -2;
                                    break;
                                }
                            }
                        }
                        Trace.WriteLine("Frame complete @ " + aR.ToString() + ", " + aI.ToString());
                    }

                    //construct rgb one frame at a time at the end or after each zoom factor
                    j = -1;
                    // Rebuilds every pixel of Buffer from iter in one pass, so the new frame
                    // replaces the old image only once it is complete.
                    for (i = 0; i < iter.Length; i++)
                    {
                        Buffer[++j] = blu[iter[i]];
                        Buffer[++j] = grn[iter[i]];
                        Buffer[++j] = red[iter[i]];
                    }

                    try
                    {
                        // The parameterless SetImage also updates LastImage, so the i key saves
                        // the frame finished here.
                        this.Invoke(new dSetImage(this.SetImage));
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                    //end of inner main loop block
                }
            }
    }

        /// <summary>
        /// Delegate types for Control.Invoke, which runs the target on the thread that owns the
        /// form, since the worker must not touch the label or background image directly.
        /// </summary>
        public delegate void dUpdateStatus(string msg);

        public delegate void dSetImage();

        /// <summary>
        /// Copies all of Buffer into a new bitmap and shows it; it is called on the UI thread
        /// through Invoke while the worker waits.
        /// </summary>
        public void SetImage()
        {
            Bitmap B = new Bitmap(Width, Height);
            System.Drawing.Imaging.BitmapData BD =
                B.LockBits(new Rectangle(0, 0, Width, Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // Buffer holds tightly packed rows of Width*3 bytes; the bitmap's rows are BD.Stride
            // bytes apart, padded as GDI+ chose.
            for (int i = 0; i < Height; i++)
                Marshal.Copy(Buffer, i * Width * 3, BD.Scan0 + i * BD.Stride, Width * 3);
            B.UnlockBits(BD);

            Image OldBackground = BackgroundImage, OldLast = LastImage;
            BackgroundImage =
                LastImage =
                B;
            // Neither replaced bitmap is shown or saved any more.
            if (OldBackground != null) OldBackground.Dispose();
            // Skips a bitmap already disposed as OldBackground, which is the case when no crop was
            // shown since the last full frame.
            if (OldLast != null && OldLast != OldBackground) OldLast.Dispose();
        }

        /// <summary>
        /// The parameters are the top, left, width and height of the crop, in Buffer pixels.
        /// </summary>
        public delegate void dSetImage2(int T, int L, int W, int H);

        /// <summary>
        /// Builds a bitmap of a W by H region of Buffer, staging it in Buffer2 with the bitmap's
        /// row stride so a single Marshal.Copy fills it.
        /// </summary>
        public void SetImage(int T, int L, int W, int H)
        {
            Bitmap B =new Bitmap(W, H);
            System.Drawing.Imaging.BitmapData BD =
                B.LockBits(new Rectangle(0, 0, W, H),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // Rows are BD.Stride bytes apart, padded as GDI+ chose.
            Buffer2 = new byte[BD.Stride * H];
            int ti;
            int tj = 0;
            for (int i = 0; i < H; i++)
            {
                // tj is one before the first byte of Buffer pixel (L, i + T), and ti is one before
                // the start of bitmap row i; for Width 1920, T 100 and L 200, row 0 starts at
                // Buffer byte (192000 + 200) * 3 = 576600.
                tj = (Width * (i + T) + L) * 3 - 1;
                ti = BD.Stride * i - 1;
                for (int k = 0; k < W; k++)
                {
                    Buffer2[++ti] = Buffer[++tj];
                    Buffer2[++ti] = Buffer[++tj];
                    Buffer2[++ti] = Buffer[++tj];
                }
            }

            Marshal.Copy(Buffer2, 0, BD.Scan0, BD.Stride * H);
            B.UnlockBits(BD);

            Image Old = BackgroundImage;
            BackgroundImage = B;
            // LastImage stays for key i; a replaced crop is no longer used.
            if (Old != null && Old != LastImage) Old.Dispose();
        }

        /// <summary>
        /// In mouse mode, a click picks the zoom window; halving the coordinates keeps the clicked
        /// point at its screen position after the 2x zoom: a click at x gives window corner x/2,
        /// and window pixel x is drawn at screen column 2(x - x/2) ≈ x.
        /// </summary>
        private void Form1_MouseClick(object sender, MouseEventArgs e)
        {
            if (!AllowMouse)
            {
                Trace.WriteLine("Click exit.");
                Application.Exit();
            }
            else
            {
                tX = e.X/2;
                tY = e.Y/2;
                // A nonzero Guesses releases the worker's wait loop, which then uses tX and tY.
                Guesses = 1;

            }
        }

        /// <summary>
        /// Runs on each timer1 tick (every 30 seconds by its Interval), restoring the countdown so
        /// that slow mouse drift does not add up to an exit.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            CloseIn = iCloseIn;
        }
    }
}
