/*
 * Declares a three-level health severity and an input that reads bytes by offset and count.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace AlleZa
{
    public enum HealthSeverity { None, Caution, Critical }

    internal interface IImageInput : IDisposable
    {
        long Length { get; }
        byte[] Read(long offset, int count);
    }
}
