// Stand-in for fftwlib, the .NET wrapper of FFTW (single precision): the members that src/Fftw.cs calls,
// bound by P/Invoke to Debian's libfftw3f.so.3 (package libfftw3-single3).
using System;
using System.Runtime.InteropServices;

namespace fftwlib
{
    /// <summary>
    /// Sign of the exponent of the transform, as FFTW defines it.
    /// </summary>
    public enum fftw_direction
    {
        Forward = -1,
        Backward = 1
    }

    /// <summary>
    /// Planner flags, as FFTW defines them.
    /// </summary>
    [Flags]
    public enum fftw_flags : uint
    {
        Estimate = 1U << 6
    }

    /// <summary>
    /// Single precision FFTW functions.
    /// </summary>
    public static class fftwf
    {
        const string Library = "libfftw3f.so.3";

        [DllImport(Library, EntryPoint = "fftwf_malloc", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr fftwf_malloc(UIntPtr length);

        /// <summary>
        /// Allocates length bytes aligned for FFTW.
        /// </summary>
        public static IntPtr malloc(int length)
        {
            return fftwf_malloc(new UIntPtr((uint)length));
        }

        [DllImport(Library, EntryPoint = "fftwf_free", CallingConvention = CallingConvention.Cdecl)]
        public static extern void free(IntPtr mem);

        [DllImport(Library, EntryPoint = "fftwf_plan_dft_1d", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dft_1d(int n, IntPtr input, IntPtr output, fftw_direction direction, fftw_flags flags);

        [DllImport(Library, EntryPoint = "fftwf_plan_dft_2d", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dft_2d(int nx, int ny, IntPtr input, IntPtr output, fftw_direction direction, fftw_flags flags);

        [DllImport(Library, EntryPoint = "fftwf_execute", CallingConvention = CallingConvention.Cdecl)]
        public static extern void execute(IntPtr plan);

        [DllImport(Library, EntryPoint = "fftwf_destroy_plan", CallingConvention = CallingConvention.Cdecl)]
        public static extern void destroy_plan(IntPtr plan);
    }
}
