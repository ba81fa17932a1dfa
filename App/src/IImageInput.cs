/*
 * Exposes a disposable byte source of known Length, read by offset and count.
 */
using System;

namespace AlleZa
{
    interface IImageInput : IDisposable
    {
        long Length { get; }
        byte[] Read(long offset, int count);
    }
}
