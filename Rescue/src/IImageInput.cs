/*
 * Declares a disposable, length-aware byte source read by offset, plus enums naming disk-check,
 * surface-scan and health choices.
 */
using System;

namespace AlleZa
{
    internal interface IImageInput : IDisposable
    {
        long Length { get; }
        byte[] Read(long offset, int count);
    }

        public enum DiskCheckMode { CheckOnly, FixFilesystem, RecoverBadClusters }
        public enum SurfaceScanMode { Full, Quick }
        public enum HealthSeverity { None, Caution, Critical }
}
