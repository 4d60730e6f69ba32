/*
 * Registers a LAS file codec with a point cloud data management framework. It reads LAS files by
 * passing a resolved local path to Properties3D, creates writers for LAS locations, and copies
 * point properties from any container that has a 3D location field into a new LAS file. Translate
 * checks the request, creates a Writer (deleting any existing file), sets its options and field
 * types, then queues a TranslateThread on the thread pool and returns at once with a progress
 * monitor. The background run streams the source in fixed-size blocks into the writer, ends,
 * cancels or fails the monitor, and always disposes the writer. Every instance shares one static
 * format description, built once in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Core.Utilities.ServerSide;
using LeicaGeosystems.ApiFramework.DataManagement;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.ApiFramework.Properties.Utilities;
using LeicaGeosystems.ApiFramework.Services;
using LeicaGeosystems.Exceptions;
using LeicaGeosystems.PointCloudEngine;

using log4net;


namespace Taldavex.PointCloudEngine.Codecs.Las
{
    /// <summary>
    /// Acts as reader, writer factory and translator for the single LAS format. Deriving from
    /// MarshalByRefObject lets callers in another application domain use an instance by reference.
    /// </summary>
    public class Service : MarshalByRefObject, IRDataManagementService, IRPropertyWriterFactory, IRPropertyTranslator
    {
        /// <summary>
        /// Holds the state of one background copy. Its Run method is queued as a thread-pool work
        /// item, and from then on it owns the writer and disposes it when done.
        /// </summary>
        private class TranslateThread
        {
            /// <summary>
            /// Upper bound on the copy buffer size in bytes, which is rounded down to whole
            /// records.
            /// </summary>
            private const int ConstFileCopyBufferSize = 86016;

            private readonly IRPropertyContainer _source;

            private readonly IRPropertyWriter _writer;

            private readonly ProgressMonitor _monitor;

            public TranslateThread(IRPropertyContainer source, IRPropertyWriter writer, ProgressMonitor monitor)
            {
                _source = source;
                _writer = writer;
                _monitor = monitor;
            }


            /// <summary>
            /// Runs on a pool thread, so nothing is thrown back to the caller. Every outcome is
            /// reported through _monitor: done with the writer's result, or failed with the
            /// exception.
            /// </summary>
            public void Run(object notUsed)
            {
                
                try
                {
                    _monitor.SetFractionDone(0);

                    // begin batch
                    int recordSize = _source.PropertyType.GetBytePackingSize();
                    // Keeps the buffer a whole number of records, so no record is split between
                    // two StreamItems calls. For example, a record size of 20 gives 86016 / 20 =
                    // 4300 records and an 86000-byte buffer, while a size of 28 fills all 86016
                    // bytes.
                    int elementCount = ConstFileCopyBufferSize / recordSize;
                    byte[] buffer = new byte[recordSize * elementCount];
                    _writer.Begin();

                    // stream and record progress (Read and Write have to be combined because
                    // the packing formats are possibly not compatible)
                    using (PropertyStream stream = _source.GetProperties().GetStream())
                    {
                        // Starts equal to the buffer length so the outer loop runs at least once.
                        int bytesInBuffer = buffer.Length;
                        int blockCount = 0;

                        // A block that comes back full may have more data after it. A short block
                        // means the stream ended. If the data ends exactly on a block boundary,
                        // one last pass reads nothing and passes zero bytes to the writer.
                        while (bytesInBuffer == buffer.Length)
                        {
                            bytesInBuffer = 0;
                            // Stream.Read may return fewer bytes than asked for, so reading
                            // repeats until the block is full or a read returns 0 at end of
                            // stream.
                            for (int bytesNeeded = buffer.Length; bytesNeeded > 0;)
                            {
                                int bytesRead = stream.Read(buffer, bytesInBuffer, bytesNeeded);
                                if (bytesRead == 0)
                                {
                                    break;
                                }
                                bytesNeeded -= bytesRead;
                                bytesInBuffer += bytesRead;
                            }
                            blockCount++;
                            // Every fifth block reports a fixed fraction of 0.5; the value does
                            // not grow with the amount copied.
                            if (blockCount % 5 == 0)
                            {
                                _monitor.SetFractionDone(0.5f);
                            }

                            _writer.StreamItems(buffer, 0, bytesInBuffer);
                        }
                            

                    }

                    // end batch
                    using (IVProgressMonitor progressMonitor = _writer.End())
                    {
                        // The writer's End result becomes the result of the translation monitor,
                        // and the monitor returned by End is disposed afterwards.
                        _monitor.SetDone(progressMonitor.GetResult());
                    }

                }
                catch (CanceledException)
                {
                    // Cancellation does not mark the monitor failed. The writer is only told to
                    // cancel, and any error from that is swallowed so the finally block still
                    // runs.
                    try
                    {
                        _writer.Cancel();
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    // The failure is recorded before the writer is cancelled, so a throwing Cancel
                    // cannot hide the original exception.
                    _monitor.SetFailed(ex);
                    try
                    {
                        _writer.Cancel();
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Runs on every path, so the writer is disposed whether the copy finished, was
                    // cancelled or failed.
                    if (_writer != null)
                    {
                        _writer.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Built per instance in the constructor, but it points at the shared static format
        /// collections.
        /// </summary>
        private readonly NVDataManagementServiceDescription _description;

        private static readonly ILog SLog;

        /// <summary>
        /// Holds the same format object as SReadableFormats, so the read and write checks match the
        /// same locations and extension.
        /// </summary>
        private static readonly ICollection<NVPersistentFormatType> SWritableFormats;

        private static readonly ICollection<NVPersistentFormatType> SReadableFormats;
        

        static Service()
        {
            SLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
            SWritableFormats = (ICollection<NVPersistentFormatType>)ValueTypeCollectionBuilder.CreateCollection(TypeInfoFactory.GetTypeInfo(typeof (ICollection<NVPersistentFormatType>)));
            SReadableFormats = (ICollection<NVPersistentFormatType>)ValueTypeCollectionBuilder.CreateCollection(TypeInfoFactory.GetTypeInfo(typeof (ICollection<NVPersistentFormatType>)));

            var persistentFormat = new NVPersistentFormatType
                                        {
                                            FormatName = new Identifier("las"),
                                            FormatDescription = "Las file",
                                            SupportedVersions = (ICollection<NVPersistentFormatVersion>)ValueTypeCollectionBuilder.CreateCollection(TypeInfoFactory.GetTypeInfo(typeof (ICollection<NVPersistentFormatVersion>)))
                                        };

            var version = new NVPersistentFormatVersion
                                            {
                                                VersionId = new Identifier("1.0.0.0"),
                                                Aggregates = new NVImplementationType[] { },
                                                Extends = new NVImplementationType[] { },
                                                StoredType = LasConstants.StoredType,
                                            };
            

            version.LocationTemplates = (ICollection<Identifier>)ValueTypeCollectionBuilder.CreateCollection(TypeInfoFactory.GetTypeInfo(typeof (ICollection<Identifier>)));
            // Pattern for any file at any depth under a file URI; the extension list narrows it to
            // LAS files.
            version.LocationTemplates.Add(new Identifier("file:///**/*.*"));
            version.Extensions = (ICollection<Identifier>)ValueTypeCollectionBuilder.CreateCollection(TypeInfoFactory.GetTypeInfo(typeof(ICollection<Identifier>)));
            version.Extensions.Add(new Identifier(LasConstants.LasExtension));
            persistentFormat.SupportedVersions.Add(version);
            SReadableFormats.Add(persistentFormat);
            SWritableFormats.Add(persistentFormat);
        }

        public Service(Identifier uniqueId, ConfigurationElement config)
        {
            _description = new NVDataManagementServiceDescription
                               {
                                   UniqueId = uniqueId,
                                   Description = "Service to enable Las reading and writing.",
                                   Implementation = new NVImplementationIdentifier
                                            {
                                                ImplementationTypeName = new Identifier("LasService"), 
                                                ImplementationVersion = new Identifier("1.0.0.0")
                                            },
                                    WritableFormats = SWritableFormats,
                                    ReadableFormats = SReadableFormats
                               };
        }

        /// <summary>
        /// Turns a file URI into an absolute local path. A location that is not a valid absolute
        /// URI throws UriFormatException. A Unix full path after "file:///" reads as a UNC host, so
        /// it is taken as written.
        /// </summary>
        private static string UrlToFileName(Identifier location)
        {
            var uri = new Uri(location.ToString());
            return Path.GetFullPath(uri.IsUnc && location.ToString().StartsWith("file:////") ? location.ToString().Substring(8) : uri.LocalPath);
        }

        private bool CanWrite(Identifier location)
        {
            if (location == null)
            {
                return false;
            }
            // Checks the readable formats, which hold the same format object as the writable ones.
            // A location can be written if it matches the templates and extensions of any
            // supported version.
            return _description.ReadableFormats.SelectMany(type => type.SupportedVersions).Any(version => ServiceStringMatcher.IsLocationMatch(location, version.LocationTemplates,version.Extensions));
        }

        #region IRDataManagementService Members

        public bool CanRead(Identifier location)
        {
            if (location == null)
            {
                return false;
            }
            // The match against the description's readable formats is delegated to
            // ServiceStringMatcher.
            return ServiceStringMatcher.IsComponentReadMatch(location, _description);
        }

        public IRLocated Read(Identifier location, NVElementaryNamedValues hints)
        {
            if (location == null)
            {
                throw new DataManagementException("No location is specified");
            }
            // The format check comes before path conversion, so a location that does not match is
            // refused before any URI parsing or file access.
            if (!CanRead(location))
            {
                throw new DataManagementException("Cannot read data at " + location);
            }
            string fileName = UrlToFileName(location);
            if (!new FileInfo(fileName).Exists)
            {
                throw new DataManagementException("Cannot find data at " + location);
            }

            return new Properties3D(location, fileName);
        }

        public NVRemotableServiceDescription RemotableServiceDescription
        {
            // Returns a clone, so callers never get the stored description object itself.
            get { return (NVRemotableServiceDescription)_description.Clone(); }
        }

        #endregion

        #region IRPropertyWriterFactory Members

        public IRPropertyWriter CreatePropertyWriter(Identifier location)
        {
            if (location == null)
            {
                throw new DataManagementException("No location is specified");
            }

            // The null check above comes before CanWrite, which would otherwise just return false
            // and give a less specific message.
            if (!CanWrite(location))
            {
                throw new DataManagementException("Cannot write data to " + location);
            }

            string fileName = UrlToFileName(location);
            // Any existing file at the target is deleted before the writer exists, so a new writer
            // always starts without a file. This happens even if the caller later abandons the
            // writer.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            return new Writer(location, fileName);
        }

        #endregion


        private static bool CanTranslate(IRPropertyContainer container)
        {
            // The container qualifies only if its property type has a field with this exact name;
            // -1 means it is missing.
            return container.PropertyType.GetIndexOfName("PointCloudEngine.Property.Location3D") > -1;
        }

        #region IRPropertyTranslator Members

        /// <summary>
        /// Both parts must hold: the target location is writable, and the source is a property
        /// container that has a 3D location field.
        /// </summary>
        public bool CanTranslate(IRLocated located, Identifier location)
        {
            if (!CanWrite(location))
            {
                return false;
            }
            var container = located as IRPropertyContainer;
            return container != null && CanTranslate(container);
        }

        public NVRunningTranslation Translate(IRPropertyContainer source, Identifier location, ICollection<FieldDescription> requiredFields, ICollection<FieldDescription> optionalFields, NVPrimitiveNamedValues defaultValues, NVNamedValues options)
        {
            if (location == null)
            {
                throw new DataManagementException("No location is specified");
            }
            if (source == null)
            {
                throw new DataManagementException("No source data provided");
            }

            if (requiredFields == null)
            {
                throw NullArgumentExceptionFactory.ConstructFromArgumentName("requiredFields");
            }
            if (optionalFields == null)
            {
                throw NullArgumentExceptionFactory.ConstructFromArgumentName("optionalFields");
            }

            // This check comes before CreatePropertyWriter because creating the writer deletes any
            // file already at the target.
            if (!CanTranslate(source, location))
            {
                throw new DataManagementException("Cannot translate data from " + source.Location + " to " + location);
            }
            // From here on, this method owns the writer until it is handed to TranslateThread.
            IRPropertyWriter writer = CreatePropertyWriter(location);

            TypeInfo builderType;
            try
            {
                writer.SetOptions(options);
                // SetTypes matches the source property type against the required and optional
                // fields, and returns the builder type reported back to the caller. defaultValues
                // can be null, as CopyProperties passes it.
                builderType = writer.SetTypes(source.PropertyType, requiredFields, optionalFields, defaultValues);
            }
            catch
            {
                // The writer is released, and its empty file removed, when the types are refused.
                writer.Dispose();
                throw;
            }


            // The same monitor is updated by the background run and read by the caller through the
            // LocalProgressMonitor wrapper.
            var monitor = new ProgressMonitor();
            var result = new NVRunningTranslation
                             {
                                 Monitor = new LocalProgressMonitor(monitor), 
                                 BuilderType = builderType
                             };

            // Queued rather than run inline, so Translate returns while copying continues. After
            // this call, only TranslateThread touches or disposes the writer.
            ThreadPool.QueueUserWorkItem(new TranslateThread(source, writer, monitor).Run);

            return result;
        }

        #endregion

        #region IRPropertyWriterFactory Members


        /// <summary>
        /// Writes the location, intensity and classification fields to LAS, with no optional
        /// fields, no default values and empty options.
        /// </summary>
        public NVRunningTranslation CopyProperties(IRPropertyContainer source, Identifier location)
        {
            var requiredFields = new List<FieldDescription>(new[]
                                                                {
                                                                    WellKnownFields.Location3DProperty,
                                                                    WellKnownFields.IntensityProperty,
                                                                    LasConstants.ClassificationProperty
                                                                });
            // Color is required only when the source has a color field; otherwise the copy runs
            // with the three base fields alone.
            if (source.PropertyType.Fields.Contains(WellKnownFields.ColorProperty))
            {
                requiredFields.Add(WellKnownFields.ColorProperty);
                return Translate(source, location, requiredFields, new List<FieldDescription>(), null, new NVElementaryNamedValues());
            }
            return Translate(source, location, requiredFields, new List<FieldDescription>(), null, new NVElementaryNamedValues());
        }
        #endregion
    }
}
