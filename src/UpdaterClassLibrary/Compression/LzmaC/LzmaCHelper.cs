/*
 * Loads a native LZMA library and exposes its compression and decompression entry points.
 * LzmaInitEx writes either the 64-bit or the 32-bit image, chosen by pointer size, into a new
 * directory under the temp path and loads it with LoadLibrary; LzmaInit loads one from a given
 * path instead. One of these has to run before any import below is called, since the imports name
 * LZMA.dll and Windows reuses a module already loaded under that name. LzmaUninit frees the module
 * and deletes its file.
 */
using System;
using System.Runtime.InteropServices;

using System.IO;


namespace UpdaterClassLibrary.Compression.LzmaC
{
    public static class LzmaCHelper
    {
        /// <summary>
        /// Zero until LzmaInitEx loads the library; it is what LzmaUninit passes to FreeLibrary.
        /// </summary>
        public static IntPtr LzmaHandle = new System.IntPtr(0);
        /// <summary>
        /// Set by LzmaInitEx before loading, so it holds the path even when loading fails.
        /// </summary>
        public static String LzmaLibPath = null;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FreeLibrary(IntPtr hModule);

        [DllImport("LZMA.dll", EntryPoint = "CompressionStream_Free", CallingConvention = CallingConvention.StdCall)]
        public static extern void CompressionStream_Free();

        [DllImport("LZMA.dll", EntryPoint = "CompressionStream_Init", CallingConvention = CallingConvention.StdCall)]
        public static extern bool CompressionStream_Init(Int32 BlockSize, Int32 cType
                                            , [MarshalAs(UnmanagedType.LPStr)] String fName);

        /// <summary>
        /// A string without MarshalAs here is sent as ANSI, the DllImport default character set.
        /// </summary>
        [DllImport("LZMA.dll", EntryPoint = "CompressionStream_WriteFile", CallingConvention = CallingConvention.StdCall)]
        public static extern bool CompressionStream_WriteFile(String FileName
                                                              , [MarshalAs(UnmanagedType.LPArray)] byte[] md5Cache);


        [DllImport("LZMA.dll", EntryPoint = "CompressionStream_Write", CallingConvention = CallingConvention.StdCall)]
        public static extern bool CompressionStream_Write([MarshalAs(UnmanagedType.LPArray)] byte[] Data, UInt32 DataLen);

        [DllImport("LZMA.dll", EntryPoint = "CompressionStream_Finish", CallingConvention = CallingConvention.StdCall)]
        public static extern bool CompressionStream_Finish();

        [DllImport("LZMA.dll", EntryPoint = "DecompressionStream_Finish", CallingConvention = CallingConvention.StdCall)]
        public static extern bool DecompressionStream_Finish();


        [DllImport("LZMA.dll", EntryPoint = "DecompressionStream_Init", CallingConvention = CallingConvention.StdCall)]
        public static extern bool DecompressionStream_Init(Int32 cType, String fName);

        [DllImport("LZMA.dll", EntryPoint = "DecompressionStream_WriteFile", CallingConvention = CallingConvention.StdCall)]
        public static extern bool DecompressionStream_WriteFile(String FileName);


        [DllImport("LZMA.dll", EntryPoint = "DecompressionStream_Free", CallingConvention = CallingConvention.StdCall)]
        public static extern void DecompressionStream_Free();

        /// <summary>
        /// A byte array is blittable and is pinned for the call, so the native side can fill NewBuf
        /// in place.
        /// </summary>
        [DllImport("LZMA.dll", EntryPoint = "DecompressionStream_GetOutBuffer", CallingConvention = CallingConvention.StdCall)]
        public static extern void DecompressionStream_GetOutBuffer([MarshalAs(UnmanagedType.LPArray)] byte[] NewBuf, Int32 Start, Int32 Size);

        [DllImport("LZMA.dll", EntryPoint = "DecompressionStream_GetOutBufferLen", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 DecompressionStream_GetOutBufferLen();

        [DllImport("LZMA.dll", EntryPoint = "DecompressionStream_Write", CallingConvention = CallingConvention.StdCall)]
        public static extern bool DecompressionStream_Write([MarshalAs(UnmanagedType.LPArray)] byte[] Data, Int32 DataLen);

        public static void LzmaUninit()
        {
            FreeLibrary(LzmaHandle);


            // Deleting after FreeLibrary works once Windows no longer holds the file; any error is
            // ignored.
            try
            {
                File.Delete(LzmaLibPath);
            }
            catch (Exception)
            {
            }
        }


        public static bool LzmaInitEx(byte[] x64Data, byte[] x86Data, String InternalName)
        {
            // The random name keeps separate runs from sharing one directory.
            String tempDirPath = System.IO.Path.GetTempPath() + "\\" + InternalName + "_" + System.IO.Path.GetRandomFileName();

            LzmaLibPath = tempDirPath + "\\LZMA.dll";
            Directory.CreateDirectory(tempDirPath);

            IntPtr hnd;

            // IntPtr.Size is 8 in a 64-bit process, which can load only a 64-bit image.
            if (System.IntPtr.Size == 8)
            {
                
                var f = new System.IO.FileStream(LzmaLibPath, System.IO.FileMode.Create);
                f.Write(x64Data, 0, x64Data.Length);
                f.Close();

                hnd = LoadLibrary(LzmaLibPath);

                try
                {
                    // Windows usually refuses to delete a loaded module, so a failure here is
                    // ignored and LzmaUninit tries again later.
                    File.Delete(LzmaLibPath);
                }
                catch (Exception)
                {
                }

                // A zero handle means LoadLibrary failed, and LzmaHandle keeps its old value.
                if (hnd.ToInt64() == 0)
                    return false;

                LzmaHandle = hnd;

                return true;
            }
            else
            {
                
                // Same steps as above with the 32-bit image.
                var f = new System.IO.FileStream(LzmaLibPath, System.IO.FileMode.Create);
                f.Write(x86Data, 0, x86Data.Length);
                f.Close();

                hnd = LoadLibrary(LzmaLibPath);

                try
                {
                    File.Delete(LzmaLibPath);
                }
                catch (Exception)
                {
                }

                if (hnd.ToInt64() == 0)
                    return false;

                LzmaHandle = hnd;

                return true;
            }
        }


        /// <summary>
        /// Loads the module from the caller's path but keeps no handle, leaving LzmaHandle and
        /// LzmaLibPath as they were.
        /// </summary>
        public static void LzmaInit(String dllPath)
        {
            LoadLibrary(dllPath);
            
        }




    }


}
