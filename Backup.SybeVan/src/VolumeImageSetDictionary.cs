/*
 * Groups volume image files found under a source folder into sets keyed by file-set GUID, and the
 * dictionary keeps growing across calls. ProcessFolder reads one folder's files, keeps those the
 * factory classes as volume images and the source's test accepts, queries each and marks it cached
 * per the destination, then splits them into full and span files. Span files reach a set only by
 * being linked to a full image with the same span-set GUID. Valid full images join the set for
 * their GUID, created on first sight; invalid ones go to the caller's orphan list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Backup.Util;
using Backup.Framework;

namespace Backup.SybeVan
{
    [Serializable()]
    public class VolumeImageSetDictionary : Dictionary<Guid, VolumeImageSet>
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(VolumeImageSetDictionary));

        /// <summary>
        /// Deserialization constructor that hands the stored entries to the base dictionary.
        /// </summary>
        protected VolumeImageSetDictionary(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }

        public VolumeImageSetDictionary()
            : base()
        {

        }

        /// <summary>
        /// Returns the total number of sets held, not just those touched by this folder; a missing
        /// or ignored folder returns 0 even when sets already exist.
        /// </summary>
        public int ProcessFolder(ObjectSource source, string folder, ObjectDestination destination, VolumeImageFileList orphanFiles)
        {
            _logger.InfoFormat("Processing source \"{0}\" folder \"{1}\"", source.Name, folder);

            if (!(Directory.Exists(folder)))
            {
                _logger.WarnFormat("Folder \"{0}\" doesn't exist.", folder);
                return 0;
            }

            if (VolumeImageSet.IsIgnored(folder))
            {
                _logger.InfoFormat("Folder \"{0}\" ignored.", folder);
                return 0;
            }

            // Assumes the folder lies under the source folder: source "C:\Data" and folder
            // "C:\Data\Srv1" give "\Srv1", and on Windows the replace below turns it into "/Srv1";
            // the source root itself becomes "/".
            string relativePath = folder.Substring(source.Folder.Length);
            if (0 == relativePath.Length)
            {
                relativePath = "\\";
            }
            relativePath = relativePath.Replace(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            VolumeImageFileList fullFiles = new VolumeImageFileList();
            VolumeImageFileList spanFiles = new VolumeImageFileList();

            // A failure while listing stops the scan, but the files already gathered are still
            // linked and grouped below.
            try
            {
                foreach (string fileName in Directory.GetFiles(folder))
                {
                    if (KnownFileFactory.IsVolumeImageFileKind(KnownFileFactory.DetermineType(fileName))
                        && source.Test(fileName))
                    {
                        // A failure here skips only this one file.
                        try
                        {
                            VolumeImageFile img = KnownFileFactory.CreateVolumeImageFile(fileName);
                            img.QueryAdditionalInformation();
                            img.InCache = destination.IsInCache(relativePath, img.Name);
                            if (img.IsSpanKind)
                            {
                                spanFiles.Add(img);
                            }
                            else
                            {
                                fullFiles.Add(img);
                            }

                            if (img.Valid)
                            {
                                _logger.DebugFormat("Processed valid image file \"{0}\". In cache? {1}", img.Name, img.InCache);
                            }
                            else
                            {
                                _logger.DebugFormat("Processed invalid image file \"{0}\". In cache? {1}", img.Name, img.InCache);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(String.Format("An exception was thrown while processing {0}.", fileName), ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("An exception was thrown while processing the list of files. Processing was stopped at this location."), ex);
            }

            //link up all the span members together
            if (0 < fullFiles.Count)
            {
                foreach (VolumeImageFile fullImg in fullFiles)
                {
                    if (fullImg.IsLastInSpanSet == 0)
                    {
                        // Any span file whose span-set GUID matches is attached, so it can be
                        // linked to more than one full image.
                        foreach (VolumeImageFile spanImg in spanFiles)
                        {
                            if (spanImg.SpanSetGuid == fullImg.SpanSetGuid)
                            {
                                fullImg.SpanMembers.Add(spanImg, spanImg);
                            }
                        }
                    }


                    if (fullImg.Valid)
                    {
                        VolumeImageSet set = null;
                        if (this.ContainsKey(fullImg.FileSetGuid))
                        {
                            set = this[fullImg.FileSetGuid];
                        }
                        else
                        {
                            // A new set takes the source root folder, not the subfolder being
                            // scanned.
                            set = new VolumeImageSet(fullImg.FileSetGuid, source.Folder);
                            this.Add(fullImg.FileSetGuid, set);
                        }

                        set.AddMember(fullImg);
                        // Once any member is cached the set stays marked cached; nothing resets it
                        // to false.
                        if (fullImg.InCache)
                        {
                            set.InCache = true;
                        }
                    }
                    else
                    {
                        orphanFiles.Add(fullImg);
                    }
                }
            }

            return this.Count;
        }
    }
}
