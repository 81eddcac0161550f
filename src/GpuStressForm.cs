/*
 * A window that, once shown, starts a background thread that ties an OpenGL context to the window,
 * compiles a heavy fragment shader and redraws it as fast as the driver allows. The render thread
 * and the UI thread share a frame counter, a volatile run flag, and the Renderer, Passes and Error
 * properties. Callers drain the counter with TakeFrames. Closing the form clears the flag and
 * briefly waits for the thread, which frees the context and device context on its way out. Once
 * per second the loop raises or lowers the number of full-screen draws per frame from the measured
 * frame rate.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Prideto.Diagnostics
{
    /// <summary>
    /// Native OpenGL 2.0 GPU stress window. Every fragment sums a hundred and sixty glow
    /// layers, so end-to-end frame time is GPU-bound. The window is placed at the
    /// bottom-right corner of the primary working area. If OpenGL cannot be set up the
    /// window stays blank and the reason is reported via Error.
    /// </summary>
    internal sealed class GpuStressForm : Form
    {
        /// <summary>
        /// Started in OnShown and joined in OnFormClosing; it is the only thread that touches the
        /// GL context.
        /// </summary>
        Thread _renderThread;
        /// <summary>
        /// Written on the UI thread and read by the render loop on each iteration, hence volatile;
        /// false makes the loop exit after its current frame.
        /// </summary>
        volatile bool _running;
        /// <summary>
        /// Frames presented since the last TakeFrames; the render thread increments it with
        /// Interlocked and TakeFrames swaps it back to zero.
        /// </summary>
        int _frames;

        /// <summary>
        /// Stays null unless the render thread catches an exception, in which case it holds that
        /// exception's message.
        /// </summary>
        public string Error { get; private set; }
        /// <summary>
        /// The driver's GL_RENDERER string, set by the render thread once the context is current;
        /// empty before that or if the driver returns null.
        /// </summary>
        public string Renderer { get; private set; } = "";
        /// <summary>
        /// Copied from the loop's local pass count at the end of each one-second window, so it lags
        /// the live value by up to a second.
        /// </summary>
        public int Passes { get; private set; } = 1;

        // 160 glow layers: cheap in memory, expensive in ALU, so the test stresses the GPU
        // cores rather than the memory controllers.
        const string FragmentShader = @"
            #version 120
            uniform float t;
            uniform vec2 r;
            void main() {
                vec2 uv = (gl_FragCoord.xy * 2.0 - r) / r.y;
                float a = 0.0;
                for (int i = 0; i < 160; i++) {
                    float fi = float(i);
                    vec2 q = uv * (1.0 + fi * 0.015) + vec2(sin(t * 0.7 + fi * 0.13), cos(t * 0.6 + fi * 0.11)) * 0.4;
                    float d = length(q);
                    a += 0.012 / abs(sin(d * 8.0 - t + fi * 0.05) + 0.02) * exp(-d * 1.4);
                }
                gl_FragColor = vec4(vec3(0.09, 0.78, 0.73) * a * 0.25, 1.0);
            }";

        public GpuStressForm()
        {
            Text = "PRIDETO GPU stress - close this window to stop the GPU test";
            ClientSize = new Size(560, 315);
            StartPosition = FormStartPosition.Manual;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Width and Height are the outer size including the border, so the whole frame sits 12
            // pixels inside the working area's bottom-right corner.
            Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
            BackColor = Color.Black;
            // With Opaque and AllPaintingInWmPaint, WinForms does not erase the background, so it
            // does not paint over the frames the render thread swaps in.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
        }

        /// <summary>
        /// A class style has to be in place before the handle is created, so it is added here
        /// rather than later.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00000020; // CS_OWNDC: a stable DC each GetDC call.
                return cp;
            }
        }

        /// <summary>
        /// Reading and resetting in one atomic step means no increment from the render thread falls
        /// between them; a caller polling once a second gets that second's count.
        /// </summary>
        public int TakeFrames() { return Interlocked.Exchange(ref _frames, 0); }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _running = true;
            // Handle is read on the UI thread and handed to the thread as a value, because
            // WinForms checks for cross-thread access to Control.Handle.
            IntPtr handle = Handle;
            _renderThread = new Thread(() => RenderLoop(handle)) { IsBackground = true, Name = "gpu-stress" };
            _renderThread.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Join gives the loop up to 3000 ms to reach its finally block and release the context
            // while the window still exists; on timeout closing goes on regardless.
            _running = false;
            if (_renderThread != null) _renderThread.Join(3000);
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Setup runs in a fixed order (pixel format, context, make current, then entry points and
        /// shader), because each step needs the one before. Any failure throws, lands in Error and
        /// ends the thread.
        /// </summary>
        void RenderLoop(IntPtr hwnd)
        {
            IntPtr hdc = GetDC(hwnd);
            IntPtr ctx = IntPtr.Zero;
            try
            {
                PIXELFORMATDESCRIPTOR pfd = new PIXELFORMATDESCRIPTOR();
                pfd.nSize = (ushort)Marshal.SizeOf(typeof(PIXELFORMATDESCRIPTOR));
                pfd.nVersion = 1;
                pfd.dwFlags = PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL | PFD_DOUBLEBUFFER;
                pfd.iPixelType = 0; // PFD_TYPE_RGBA
                pfd.cColorBits = 32;
                // ChoosePixelFormat returns 0 when nothing matches; a window's pixel format can
                // only be set once.
                int fmt = ChoosePixelFormat(hdc, ref pfd);
                if (fmt == 0 || !SetPixelFormat(hdc, fmt, ref pfd)) throw new Exception("No OpenGL pixel format.");
                ctx = wglCreateContext(hdc);
                if (ctx == IntPtr.Zero || !wglMakeCurrent(hdc, ctx)) throw new Exception("Could not create an OpenGL context.");
                IntPtr rendererPtr = glGetString(GL_RENDERER);
                Renderer = rendererPtr == IntPtr.Zero ? "" : (Marshal.PtrToStringAnsi(rendererPtr) ?? "");

                // wglGetProcAddress only resolves with a current context, so every extension
                // lookup comes after wglMakeCurrent.
                SwapIntervalFn swap = LoadGl<SwapIntervalFn>("wglSwapIntervalEXT");
                if (swap != null) swap(0); // disable vsync: the GPU must race free.

                CreateShaderFn glCreateShader = LoadGl<CreateShaderFn>("glCreateShader");
                ShaderSourceFn glShaderSource = LoadGl<ShaderSourceFn>("glShaderSource");
                UintFn glCompileShader = LoadGl<UintFn>("glCompileShader");
                GetivFn glGetShaderiv = LoadGl<GetivFn>("glGetShaderiv");
                CreateProgramFn glCreateProgram = LoadGl<CreateProgramFn>("glCreateProgram");
                AttachShaderFn glAttachShader = LoadGl<AttachShaderFn>("glAttachShader");
                UintFn glLinkProgram = LoadGl<UintFn>("glLinkProgram");
                GetivFn glGetProgramiv = LoadGl<GetivFn>("glGetProgramiv");
                UintFn glUseProgram = LoadGl<UintFn>("glUseProgram");
                GetUniformLocationFn glGetUniformLocation = LoadGl<GetUniformLocationFn>("glGetUniformLocation");
                Uniform1fFn glUniform1f = LoadGl<Uniform1fFn>("glUniform1f");
                Uniform2fFn glUniform2f = LoadGl<Uniform2fFn>("glUniform2f");
                // A missing glCreateShader or glUniform2f is taken to mean there is no OpenGL 2.0
                // shader support.
                if (glCreateShader == null || glUniform2f == null) throw new Exception("This graphics driver does not support OpenGL 2.0 shaders.");

                uint shader = glCreateShader(GL_FRAGMENT_SHADER);
                // One string with null lengths means the driver reads the source up to its NUL
                // terminator; the delegate marshals it as ANSI.
                glShaderSource(shader, 1, new string[] { FragmentShader }, IntPtr.Zero);
                glCompileShader(shader);
                int status;
                glGetShaderiv(shader, GL_COMPILE_STATUS, out status);
                if (status == 0) throw new Exception("Shader failed to compile.");
                uint program = glCreateProgram();
                glAttachShader(program, shader);
                glLinkProgram(program);
                glGetProgramiv(program, GL_LINK_STATUS, out status);
                if (status == 0) throw new Exception("Shader failed to link.");
                glUseProgram(program);
                // If the compiler drops a uniform the location is -1, and glUniform calls on -1
                // are ignored by GL.
                int locT = glGetUniformLocation(program, "t");
                int locR = glGetUniformLocation(program, "r");

                Stopwatch elapsed = Stopwatch.StartNew();
                int passes = 1; // full-screen draws per frame; adapted to the measured frame rate
                int frames = 0;
                double windowStart = 0;
                while (_running)
                {
                    RECT rc;
                    GetClientRect(hwnd, out rc);
                    // Clamping to 1 keeps a minimized or empty client area from giving r.y = 0,
                    // which the shader divides by.
                    int w = Math.Max(1, rc.Right - rc.Left), h = Math.Max(1, rc.Bottom - rc.Top);
                    glViewport(0, 0, w, h);
                    glUniform1f(locT, (float)elapsed.Elapsed.TotalSeconds);
                    glUniform2f(locR, w, h);
                    // Vertices (-1,-1), (3,-1) and (-1,3) form one triangle that covers the whole
                    // clip square, so each pass shades every pixel exactly once.
                    for (int i = 0; i < passes; i++)
                    {
                        glBegin(GL_TRIANGLES);
                        glVertex2f(-1f, -1f); glVertex2f(3f, -1f); glVertex2f(-1f, 3f);
                        glEnd();
                    }
                    SwapBuffers(hdc);
                    Interlocked.Increment(ref _frames);
                    frames++;
                    double now = elapsed.Elapsed.TotalSeconds;
                    // Example: at 1 pass and 300 fps the factor is min(4, 300/90 ≈ 3.33), so
                    // passes becomes ceil(3.33) = 4; at 4 passes and 200 fps it becomes ceil(4 ×
                    // 2.22) = 9. Between 40 and 120 fps it stays the same, below 40 it halves to
                    // no less than 1, and it never exceeds 1024.
                    if (now - windowStart >= 1.0)
                    {
                        double fps = frames / (now - windowStart);
                        if (fps > 120) passes = Math.Min(1024, (int)Math.Ceiling(passes * Math.Min(4.0, fps / 90.0)));
                        else if (fps < 40) passes = Math.Max(1, passes / 2);
                        Passes = passes;
                        frames = 0;
                        windowStart = now;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; the thread then ends, leaving the window blank.
                Error = ex.Message;
            }
            finally
            {
                // The context is unbound before it is deleted, and the DC from GetDC is released
                // on both normal exit and failure.
                wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
                if (ctx != IntPtr.Zero) wglDeleteContext(ctx);
                ReleaseDC(hwnd, hdc);
            }
        }

        static T LoadGl<T>(string name) where T : class
        {
            // Drivers can return 0, 1, 2, 3 or -1 for an unknown name, so all of these count as
            // missing. Widening to long makes the test work on both 32-bit and 64-bit builds.
            IntPtr proc = wglGetProcAddress(name);
            long v = (long)proc;
            if (v == 0 || v == 1 || v == 2 || v == 3 || v == -1) return null;
            return Marshal.GetDelegateForFunctionPointer(proc, typeof(T)) as T;
        }

        /// <summary>
        /// The field order and widths follow the Win32 PIXELFORMATDESCRIPTOR layout sequentially;
        /// nSize is filled from Marshal.SizeOf of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PIXELFORMATDESCRIPTOR
        {
            public ushort nSize, nVersion;
            public uint dwFlags;
            public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift,
                cBlueBits, cBlueShift, cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits,
                cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits, cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
            public uint dwLayerMask, dwVisibleMask, dwDamageMask;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        const uint PFD_DRAW_TO_WINDOW = 0x00000004, PFD_SUPPORT_OPENGL = 0x00000020, PFD_DOUBLEBUFFER = 0x00000001;
        const uint GL_TRIANGLES = 0x0004, GL_FRAGMENT_SHADER = 0x8B30, GL_COMPILE_STATUS = 0x8B81, GL_LINK_STATUS = 0x8B82, GL_RENDERER = 0x1F01;

        /// <summary>
        /// These delegate types wrap the pointers from LoadGl; StdCall matches the WINAPI
        /// convention of GL entry points on 32-bit Windows.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate bool SwapIntervalFn(int interval);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint CreateShaderFn(uint type);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void ShaderSourceFn(uint shader, int count, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] src, IntPtr lengths);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void UintFn(uint id);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void GetivFn(uint id, uint pname, out int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint CreateProgramFn();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void AttachShaderFn(uint program, uint shader);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetUniformLocationFn(uint program, [MarshalAs(UnmanagedType.LPStr)] string name);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void Uniform1fFn(int location, float v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void Uniform2fFn(int location, float x, float y);

        /// <summary>
        /// Only OpenGL 1.1 functions are imported directly from opengl32.dll; anything newer goes
        /// through LoadGl.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
        [DllImport("gdi32.dll")] static extern int ChoosePixelFormat(IntPtr hdc, ref PIXELFORMATDESCRIPTOR pfd);
        [DllImport("gdi32.dll")] static extern bool SetPixelFormat(IntPtr hdc, int format, ref PIXELFORMATDESCRIPTOR pfd);
        [DllImport("gdi32.dll")] static extern bool SwapBuffers(IntPtr hdc);
        [DllImport("opengl32.dll")] static extern IntPtr wglCreateContext(IntPtr hdc);
        [DllImport("opengl32.dll")] static extern bool wglMakeCurrent(IntPtr hdc, IntPtr ctx);
        [DllImport("opengl32.dll")] static extern bool wglDeleteContext(IntPtr ctx);
        [DllImport("opengl32.dll")] static extern IntPtr wglGetProcAddress(string name);
        [DllImport("opengl32.dll")] static extern IntPtr glGetString(uint name);
        [DllImport("opengl32.dll")] static extern void glViewport(int x, int y, int w, int h);
        [DllImport("opengl32.dll")] static extern void glBegin(uint mode);
        [DllImport("opengl32.dll")] static extern void glEnd();
        [DllImport("opengl32.dll")] static extern void glVertex2f(float x, float y);
    }
}
