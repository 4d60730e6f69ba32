/*
 * Converts one point cloud file into a .pci file in a target folder. Convert checks that the
 * source file and the folder exist. If an .sdb or .e57 source has a path with a character above
 * 127, it is first copied to a fixed name in the temp folder. The cloud is then opened, every
 * field is saved to the output, and progress is reported while the save runs. Finally the engine
 * objects are disposed and any temp copy is deleted. Convert returns true only if the output file
 * exists afterward. The singleton's Initialize and Exit keep a cloud reference, but the static
 * Convert does not read it.
 */
using System;
using Taldavex.CloudModule.Interfaces;
using IO = System.IO;
using CModule = Taldavex.CloudModule;
using IRProperties3D = LeicaGeosystems.PointCloudEngine.PointClouds.IRProperties3D;
using CloudUtility = LeicaGeosystems.PointCloudEngine.PointClouds.Utilities.PointCloudUtility;

using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.PointCloudEngine;
using LeicaGeosystems.Exceptions;
using System.Configuration;
using System.Linq;
using log4net;

namespace Taldavex.CloudModule.PointCloud
{
    /// <summary>
    /// Singleton class to convert and import point cloud data
    /// </summary>
    public sealed class PointCloudConverter
    {
        #region Class-Specific Private Member Variables & Objects
        /// <summary>
        /// Set by Initialize and cleared by Exit; Convert is static and never reads it.
        /// </summary>
        private PointCloud              _pointCloudInstance;
        private static PointCloudConverter _sPointCloudConverter;
        private static readonly ILog SLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Constructors

        private PointCloudConverter()
        {
        }
      

        #endregion

        #region Class-Specific Properties
        
        /// <summary>
        /// returns the singleton reference to PointCloudConverter
        /// </summary>
        public static PointCloudConverter Instance
        {
            get
            {
                if (_sPointCloudConverter == null)
                {
                    _sPointCloudConverter = new PointCloudConverter();
                }

                return _sPointCloudConverter;
            }
        }
        #endregion

        #region Class-Specific Methods
        #region Internal Methods
        /// <summary>
        /// Init with pointcloud object
        /// </summary>
        public void Initialize(PointCloud pointCloudInstance)
        {
            _pointCloudInstance = pointCloudInstance;
        }

        /// <summary>
        /// Close point cloud converter services
        /// </summary>
        internal void Close()
        {
        }

        /// <summary>
        /// Exit application
        /// </summary>
        internal void Exit()
        {
            Close();
            _pointCloudInstance = null;
            _sPointCloudConverter = null;
        }
      
        #endregion

       /// <summary>
        /// Method to import.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="targetFolder">The target folder.</param>
        /// <param name="progress">The progress.</param>
        /// <returns>true or false</returns>
        public static bool Convert(string source, string targetFolder, ICMProgressIndicator progress = null)
        {
            // The executable's configuration is read on each call and passed to the engine's
            // initialization before any file is opened.
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            SLog.Info("Enter Convert");

            // for importing, it may be a override issue..
            PceServices.Initialize(configuration);

            bool success = false;

            NVElementaryNamedValuesEx specs = new NVElementaryNamedValuesEx();
            // The open specification carries the sequential access hint, set to false.
            specs.AddField(WellKnownFields.SequentialAccessHint, false);

            // Bad input throws rather than returning false: a missing source gives
            // FileNotFoundException, and a missing folder gives DirectoryNotFoundException.
            if (IO::File.Exists(source))
            {
                if (IO::Directory.Exists(targetFolder))
                {
                    // A separator is appended if missing so the file name can be concatenated
                    // directly; for example, D:\out becomes D:\out\.
                    if (!targetFolder.EndsWith(IO.Path.DirectorySeparatorChar))
                    {
                        targetFolder += IO.Path.DirectorySeparatorChar;
                    }
                }
                else
                {
                    throw new IO.DirectoryNotFoundException("No destination folder or directory exists with name: " + targetFolder);
                }
            }
            else
            {
                throw new IO.FileNotFoundException("No source file exists at the specified location.", source);
            }

            string renamedFile = source;
            bool isRenamed = false;

            string sourceExtension = IO.Path.GetExtension(source);
            // Checked ignoring case, so ".E57" or ".SDB" is copied to a temporary name too.
            if (sourceExtension.Equals(".sdb", StringComparison.OrdinalIgnoreCase) || sourceExtension.Equals(".e57", StringComparison.OrdinalIgnoreCase))
            {
                const int maxAsciiCode = 127;
                // PCE can't deal with non-standard characters in file names, so let's copy the cloud into a standard named folder temporarily
                isRenamed = source.Any(c => c > maxAsciiCode);

                if (isRenamed)
                {
                    // The copy's name is built from the temp path, a fixed base name and the
                    // original extension, giving Swedish.e57 inside the temp folder for an .e57
                    // source.
                    renamedFile = string.Format("{0}{1}{2}", IO.Path.GetTempPath(), "Swedish", sourceExtension);
                    //// Overwrite if the file exists.
                    IO.File.Copy(source, renamedFile, true);

                    SLog.Info( "The source file is copied to system's Temp directory to import.");
                }
            }

            // The output name comes from the original source, not the temp copy; for example,
            // source D:\in\scan.e57 and folder D:\out\ give D:\out\scan.pci.
            string sourceFileName = IO.Path.GetFileName(source);
            // Only the last extension is changed (or added); e.g. "a.e57.e57" becomes "a.e57.pci".
            string output = targetFolder + IO.Path.ChangeExtension(sourceFileName, ".pci");

            IRProperties3D pntCloud = null;
            IVProgressMonitor monitor = null;

            try
            {
                if (progress != null)
                {
                    // Five percent is reported before the open; the rest of the progress comes
                    // from the save monitor.
                    progress.Update(0.05f);
                }

                pntCloud = CloudUtility.Open(renamedFile, specs);
                // All fields of the source type are written to the output, and the monitor
                // returned by the save tracks its progress.
                monitor = CloudUtility.SaveAs(pntCloud, pntCloud.PropertyType.Fields, output).Monitor;

                if (monitor != null)
                {
                    CModule.Utilities.CloudModuleUtility.AsyncWaitAndUpdateProgress(monitor, progress);
                }
                // Success depends only on the output file existing after the wait.
                if (IO::File.Exists(output))
                {
                    success = true;
                }
            }
            catch (LicensingException exLicence)
            {
                // A licensing failure is logged and rethrown as the module's LicenceException;
                // other exceptions propagate after the finally block runs.
                SLog.Info(exLicence.Message);
                throw new CModule.PointCloud.Exceptions.LicenceException("Pce license file(Pce.Svensk.SDK.xml) is missing");                
            }
            finally
            {
                // The monitor can only be set after the cloud has opened, so both are disposed
                // under this check.
                if (pntCloud != null)
                {
                    //// Dispose the memory objects. 
                    if (monitor != null)
                    {
                        monitor.Dispose();
                        monitor = null;
                    }

                    pntCloud.Dispose();
                    pntCloud = null;
                }
                if (isRenamed)
                {
                    // The temp copy is deleted whether the conversion succeeded or threw inside
                    // the try block.
                    IO.File.Delete(renamedFile);
                }                
            }
            SLog.Info("Exit Convert");

            return success;
        }
        #endregion
    }
}
