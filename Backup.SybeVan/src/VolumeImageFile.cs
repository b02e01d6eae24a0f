/*
 * Holds one image file's name, its Kind from KnownFileFactory and a few header fields that
 * QueryAdditionalInformation copies from an ImageReader. Two comparers order files: one by
 * creation time within a file set, the other by file number within a span set. The span comparer
 * keys each file's SpanMembers list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Backup.SybeVan
{
    /// <summary>
    /// One volume image file, classified by name; its header fields are read by
    /// QueryAdditionalInformation.
    /// </summary>
    public class VolumeImageFile
    {
        public VolumeImageFile(string pathName, KnownFileFactory.Kind kind)
        {
            PathName = pathName;
            Name = Path.GetFileName(pathName);
            Kind = kind;
            // The span comparer reads SpanSetGuid and FileNumber, so a member's header should be
            // read before it is added. Adding a member whose SpanSetGuid differs from an existing
            // key throws ArgumentException, and SortedList rejects a duplicate with the same
            // number and name.
            SpanMembers = new SortedList<VolumeImageFile, VolumeImageFile>(VolumeImageFileComparer.SpanOrderComparer);
        }

        public string PathName { get; private set; }
        public string Name { get; private set; }
        public KnownFileFactory.Kind Kind { get; private set; }
        public bool InCache { get; set; }
        public bool Valid { get; private set; }
        public string MachineName { get; private set; }
        public Guid FileSetGuid { get; private set; }
        public Guid SpanSetGuid { get; private set; }
        public UInt32 FileNumber { get; private set; }
        public UInt32 IsLastInSpanSet { get; private set; }
        public DateTime FileDateTime { get; private set; }

        /// <summary>
        /// The span pieces that continue this file, in file number order.
        /// </summary>
        public SortedList<VolumeImageFile, VolumeImageFile> SpanMembers { get; private set; }

        public bool IsSpanKind
        {
            get { return Kind == KnownFileFactory.Kind.SPSpanFull || Kind == KnownFileFactory.Kind.SPSpanIncremental; }
        }

        /// <summary>
        /// Opens and decodes the header on every call. When the header is invalid, the copied
        /// fields hold whatever ImageReader decoded before it stopped, or their defaults.
        /// </summary>
        public void QueryAdditionalInformation()
        {
            ImageReader header = new ImageReader(PathName);
            Valid = header.Valid;
            MachineName = header.MachineName;
            FileSetGuid = header.FileSetGuid;
            SpanSetGuid = header.SpanSetGuid;
            FileNumber = header.FileNumber;
            IsLastInSpanSet = header.IsLastInSpanSet;
            FileDateTime = header.CreationTimeUTC;
        }
    }

    public abstract class VolumeImageFileComparer : IComparer<VolumeImageFile>
    {
        public abstract int Compare(VolumeImageFile x, VolumeImageFile y);

        /// <summary>
        /// Each get returns a new comparer instance.
        /// </summary>
        public static VolumeImageFileComparer ImageOrderComparer { get {return new VolumeImageFileImageOrderComparer(); } }
        public static VolumeImageFileComparer SpanOrderComparer { get { return new VolumeImageFileSpanOrderComparer(); } }
    }

    // Order the members of a simpanfile image set by date time if they have the same FileSetGuid.
    public class VolumeImageFileImageOrderComparer : VolumeImageFileComparer
    {
        public override int Compare(VolumeImageFile x, VolumeImageFile y)
        {
            if (x.FileSetGuid != y.FileSetGuid) { throw new ArgumentException("Image set members are not related."); }
            // The earlier creation time sorts first. At equal times a name containing "-cr.sp"
            // comes before others, and any remaining tie falls back to a culture-sensitive name
            // comparison.
            if (x.FileDateTime != y.FileDateTime) { return x.FileDateTime.CompareTo(y.FileDateTime); }

            if (x.Name.Contains("-cr.sp") && !y.Name.Contains("-cr.sp")) { return -1; }
            if (y.Name.Contains("-cr.sp") && !x.Name.Contains("-cr.sp")) { return 1; }

            return x.Name.CompareTo(y.Name);
        }
    }

    // Order the members of a spanfile image set by file number if they have the same SpanSetGuid.
    public class VolumeImageFileSpanOrderComparer : VolumeImageFileComparer
    {
        public override int Compare(VolumeImageFile x, VolumeImageFile y)
        {
            if (x.SpanSetGuid != y.SpanSetGuid) { throw new ArgumentException("Span set members are not related."); }
            if (x.FileNumber != y.FileNumber)
            {
                // Compares rather than subtracting, since unsigned 1 minus 2 would wrap to a large
                // positive value.
                return (x.FileNumber < y.FileNumber) ? -1 : 1;
            }

            return x.Name.CompareTo(y.Name);
        }
    }


    public class VolumeImageFileList : List<VolumeImageFile> 
    { 
    }
}
