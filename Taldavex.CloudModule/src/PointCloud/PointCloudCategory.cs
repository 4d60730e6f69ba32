/*
 * Adds a user category field to point clouds and sets its values. CreateCategoryFieldForPointCloud
 * builds a type with one enum field. CreateCategoryFieldExtensionForPointcloud writes an extension
 * file (.pci to .pcit, .pcs to .pcst) in which every point starts with the given default value.
 * CreateCategoryFieldAugmentationForPointCloud then writes an augmented file (.pcix or .pcsx) that
 * joins the original cloud and that extension. CreateCategoryField runs these steps on the cloud
 * passed to Initialize and reopens the cloud from the augmented file, after which
 * SetCategoryValuesByFence overwrites the field for points inside a 2D polygon. The singleton
 * holds that cloud until Exit clears both it and itself, so Initialize must come before the public
 * methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Taldavex.CloudModule.DataHolders;
using Taldavex.CloudModule.Utilities;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
using IRProperties3D = LeicaGeosystems.PointCloudEngine.PointClouds.IRProperties3D;
using CloudUtility = LeicaGeosystems.PointCloudEngine.PointClouds.Utilities.PointCloudUtility;
using log4net;

namespace Taldavex.CloudModule.PointCloud
{
    /// <summary>
    /// Singleton class for point cloud category operations
    /// </summary>
    public sealed class PointCloudCategory
    {
        #region Class-Specific Private Member Variables & Objects
        /// <summary>
        /// The cloud the public methods work on. It is null until Initialize and again after Exit;
        /// while it is null, both public methods log an error and return false.
        /// </summary>
        private PointCloud              _pointCloudInstance;
        /// <summary>
        /// Created lazily by Instance and reset to null by Exit.
        /// </summary>
        private static PointCloudCategory _sPointCloudCategory;
        private static readonly ILog SLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Constructors

        private PointCloudCategory()
        {
        }
      

        #endregion

        #region Class-Specific Properties
        
        /// <summary>
        /// returns the singleton reference to PointCloudCategory
        /// </summary>
        public static PointCloudCategory Instance
        {
            get
            {
                // Created on first access with no cloud attached; after Exit, a fresh object that
                // has not been initialized is made here.
                if (_sPointCloudCategory == null)
                {
                    _sPointCloudCategory = new PointCloudCategory();
                }

                return _sPointCloudCategory;
            }
        }
        #endregion

        #region Class-Specific Methods
        #region Internal Methods
        /// <summary>
        /// Init with pointcloud object
        /// </summary>
        internal void Initialize(PointCloud pointCloudInstance)
        {
            // Replaces any earlier cloud; CreateCategoryField and SetCategoryValuesByFence read it
            // on every call.
            _pointCloudInstance = pointCloudInstance;
        }

        /// <summary>
        /// Close point cloud category services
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
            // Clearing the static reference makes the next Instance call build a new object, so
            // Initialize has to be called again.
            _sPointCloudCategory = null;
        } 
        #endregion
        #region GG_Original_Source
        /// <summary>
        /// Creating category field to pointcloud
        /// </summary>
        /// <param name="pntCloud">Point cloud to add the category field to</param>
        /// <param name="fieldName">Name of the category field</param>
        /// <param name="defaultCategoryValue">Default value to fill null in category</param>
        /// <param name="resultFile">Name of the file created</param>
        /// <returns>success flag</returns>
        internal bool CreateCategoryFieldForPointCloud(IRProperties3D pntCloud, string fieldName, int defaultCategoryValue, out string resultFile)
        {
            // The field type is the NVPrimitiveNamedValuesEx type info with one field, named by
            // fieldName, added to it; the extension step fills that field at index 0 with the
            // default value.
            TypeInfo categoryTypeInfo =
                TypeInfoFactory.GetTypeInfo(typeof(NVPrimitiveNamedValuesEx));

            categoryTypeInfo.AddField(CloudModuleUtility.CreateFieldDescription(fieldName));

            // resultFile is given the augmented path (.pcix or .pcsx) only once a supported
            // augmented format is found; before that it stays empty.
            return CreateCategoryFieldExtensionForPointcloud(pntCloud, categoryTypeInfo, defaultCategoryValue, out resultFile);
        }

        /// <summary>
        /// Adds the category field to the specified files.
        /// </summary>
        /// <param name="files">The files.</param>
        /// <returns>
        /// The list of success files
        /// </returns>
        internal List<string> AddCategoryFieldToFiles(List<string> files, string fieldName)
        {
            // The capacity is the input count, but only files that open and get a field are added,
            // so the result may be shorter; it keeps input order.
            List<string> successFiles = new List<string>(files.Count);
            for (int iFile = 0; iFile < files.Count; iFile++)
            {
                // A file that opens as null is skipped without logging; each opened cloud is
                // disposed after its new files are written.
                using (IRProperties3D pntCloud = CloudUtility.Open(files[iFile]))
                {
                    if (pntCloud != null)
                    {
                        string resultFile = string.Empty;
                        // The file's position in the list is its default category value, so the
                        // first file's points get 0, the third file's points get 2, and so on.
                        if (CreateCategoryFieldForPointCloud(pntCloud, fieldName, iFile, out resultFile))
                        {
                            successFiles.Add(resultFile);
                        }
                    }
                }
            }
            return successFiles;
        }
        #endregion
       /// <summary>
        /// Creates the category field.
        /// </summary>
        /// <param name="defaultCategoryValue">The default category value.</param>
        /// <returns>True or false</returns>
        public bool CreateCategoryField(int defaultCategoryValue)
        {
            SLog.Info("Enter CreateCategoryField");

            bool success = false;
            // Both the cloud and its property container must exist; otherwise nothing is written
            // and false is returned.
            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                string resultFile = string.Empty;                
                // The field is always named "UserDefined" here, whatever name callers of
                // AddCategoryFieldToFiles use.
                success = CreateCategoryFieldForPointCloud(_pointCloudInstance.Properties3D, "UserDefined", defaultCategoryValue, out resultFile);

                if (success)
                {
                    // The renderer camera is cloned before the reopen so it can be put back
                    // afterward; if there is no camera, nothing is restored.
                    PointCloudCamera camera = null;

                    if (PointCloudRenderer.Instance.CloudModuleCamera != null)
                    {
                        camera = (PointCloudCamera)PointCloudRenderer.Instance.CloudModuleCamera.Clone();
                    }


                    // Open the file which has category field.
                    success = _pointCloudInstance.Open(new List<string>() { resultFile }, false);

                    // After the cloud is reopened from the single augmented file, a fresh clone of
                    // the saved camera is assigned. From this point, success reflects the reopen,
                    // not the file creation.
                    if (camera != null)
                    {
                        PointCloudRenderer.Instance.CloudModuleCamera = (PointCloudCamera)camera.Clone();
                    }
                }                
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit CreateCategoryField");

            return success;
        }
            
        /// <summary>
        /// Setts the category values by fence.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <param name="categoryValue">The category value.</param>
        /// <returns>True or false</returns>
        public bool SetCategoryValuesByFence(List<CMPoint2D> points, int categoryValue)
        {
            SLog.Info("Enter SetCategoryValuesByFence");

            bool success = false;
            // If target cloud exists and the property container exits or target fields exist (error expected)...
            if (_pointCloudInstance != null && _pointCloudInstance.Properties3D != null)
            {
                // Only a positive index counts as found, so a field at index 0 or a negative
                // result leads to the "not found" warning.
                int userCategoryInd = _pointCloudInstance.GetIndexOfUserDefinedField();
                if (userCategoryInd > 0)
                {
                    // Get the category value.
                    ApiEnum userCategory = new ApiEnum(categoryValue);

                    // Make the boundary filter...
                    if (points.Count > 2)
                    {
                        // Create the boolean unions of each closed polygons.
                        FilterBooleanUnion boundaryUnion = CloudModuleUtility.CreateUnionFilterFrom2DConvexPolygons(_pointCloudInstance.FilterInstance.HandleConcavePolygons(points, false));

                        // The batch mutator works on the cloud's own container, so the changes go
                        // to the open augmented cloud; both the mutator and the monitor are
                        // disposed when the blocks end.
                        using (IRBatchPropertyMutator batcher = ((IRMutablePropertyContainer)_pointCloudInstance.Properties3D).GetBatchPropertyMutator())
                        {
                            // Use the batcher to replace the category field value of the points inside our filter...
                            using (IVProgressMonitor monitor = ((IRSyncBatcher)batcher).SyncBegin())
                            {
                                // The target field description is looked up by the same index, so
                                // that index must match the container's field list.
                                FieldDescription dstField = ((IRPropertyContainer)_pointCloudInstance.Properties3D).PropertyType.Fields[userCategoryInd];
                                // The new value is an enum holding categoryValue, converted to the
                                // field's own type.
                                IAnyProperty newProp = AnyPropertyBuilder.CreateAnyProperty(userCategory, dstField.Type);

                                // Every point that passes the union filter gets the new value.
                                // After SyncEnd, the loop below polls the monitor until it reports
                                // Done, so the method returns only once the write has finished.
                                batcher.QueueByFilter(boundaryUnion.ToNVFilter(), dstField, newProp);
                                ((IRSyncBatcher)batcher).SyncEnd();

                                while (monitor.GetState() != ProgressState.Done) ;

                                // True means the write finished, not that any point lay inside the
                                // fence.
                                success = true;
                            }
                        }
                    }
                    else
                    {
                        // Fewer than three points cannot form a polygon, so no values change.
                        SLog.Warn("Not a valid boundary.");
                    }
                }
                else
                {
                    SLog.Warn("Category field is not found.");
                }
            }
            else
            {
                SLog.Error("Point cloud is not opened.");
            }

            SLog.Info("Exit SetCategoryValuesByFence");

            return success;
        }
        #endregion
        #region Class-Specific Private Methods

        /// <summary>
        /// Creating category field with pciextension
        /// </summary>
        /// <param name="pointCloud">point cloud to add the new field for attribute</param>
        /// <param name="extensionType">type of point cloud field</param>
        /// <param name="defaultCategoryValue">default value for  the null attribute </param>
        /// <param name="resultFile">outfile name</param>
        /// <returns></returns>
        private static bool CreateCategoryFieldExtensionForPointcloud(IRProperties3D pointCloud,
            TypeInfo extensionType, int defaultCategoryValue,out string resultFile)
        {
                // Starts true and is turned false by an unsupported format or a null extension.
                bool success = true;
                resultFile = string.Empty;

                ApiEnum customDefaultValue = new ApiEnum(defaultCategoryValue);

                // Get the native named values object for the extension...
                NVPrimitiveNamedValues nativeValues = NamedValuesBuilder.CreateDefaultPrimitiveNamedValues(extensionType);

                // Set the unnamed enums value with the default value for the field of attribute..
                nativeValues.SetValueByIndex(0, customDefaultValue);

                // Create a location with the right path
                string augmentedLocation = ((IRLocated)pointCloud).Location.ToString().Remove(0, 8);
                // The first eight characters of the location string are dropped before it is made
                // a full path. The format checks below use the shortened string, while basePath
                // comes from the full path.
                string fileName  =Path.GetFullPath(augmentedLocation);

                // basePath is the path up to the last dot; for example, C:\data\scan.pci gives
                // C:\data\scan and then C:\data\scan.pcit.
                int dotIndex = fileName.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
                string basePath = fileName.Remove(dotIndex);
            
                // Check the format
                if (augmentedLocation.EndsWith(".pci", false, null))
                {
                    // The suffix check above is case-sensitive (ignoreCase is false). The .pcit
                    // target must also be among the formats the engine reports for this cloud and
                    // field type.
                    if (CloudUtility.SupportedExtensionFileFormatsFilter(pointCloud, extensionType).Contains(".pcit"))
                    {
                        augmentedLocation = basePath + ".pcit";
                    }
                    else
                    {
                        success = false;
                        SLog.Warn("Category extension on this *.pci file format is not supported");
                    } 
                }
                else if (augmentedLocation.EndsWith(".pcs", false, null))
                {
                    // The same rule applies to .pcs clouds, whose extension goes to a .pcst file.
                    if (CloudUtility.SupportedExtensionFileFormatsFilter(pointCloud, extensionType).Contains(".pcst"))
                    {
                        augmentedLocation = basePath + ".pcst";
                    }
                    else
                    {
                        success = false;
                        SLog.Warn("Category extension on this *.pcs file format is not supported");
                    }
                }
                else
                {
                    // Any other source format, including an upper-case .PCI or .PCS, ends here
                    // with false.
                    success = false;
                    SLog.Warn("Category extension on this file format is not supported");
                }

                if (success)
                {
                    // The extension is created at the .pcit or .pcst path with nativeValues as the
                    // per-point defaults. It is disposed once the augmented file has been written
                    // from it.
                    using (IRMutablePropertyContainer augmentation = CloudUtility.CreateMutableExtension(augmentedLocation, pointCloud, extensionType, nativeValues, (NVNamedValues)null))
                    {
                        // A null extension returns false at once, with resultFile still empty.
                        if (augmentation == null)
                        {
                            success = false;
                            SLog.Warn("Error while creating a new category field");
                            return success;
                        }
                        // The extension path is passed on so the next step can choose .pcix or
                        // .pcsx from its suffix.
                        success = CreateCategoryFieldAugmentationForPointCloud(augmentedLocation, augmentation, pointCloud, out resultFile);
                    }
                }   
                return success;
        }

        /// <summary>
        ///  Creating category field augmentation to the pointcloud
        /// </summary>
        /// <param name="augmentedLocation">augmentation file name </param>
        /// <param name="pointCloudExtension">pointcloud to be augmented</param>
        /// <param name="pointCloud">pointcloudoriginal</param>
        /// <param name="resultFile">Out file</param>
        /// <returns></returns>
        private static bool CreateCategoryFieldAugmentationForPointCloud
            (string augmentedLocation, IRMutablePropertyContainer pointCloudExtension
            ,IRProperties3D pointCloud, out string resultFile)
        {
            // Mirrors the extension step: the extension's suffix picks the augmented suffix, .pcit
            // to .pcix and .pcst to .pcsx. For example, C:\data\scan.pcit gives C:\data\scan.pcix.
            bool success = true;
            resultFile = string.Empty;
            
            string outFile = Path.GetFullPath(augmentedLocation);
            int dotIndex = outFile.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
            string basePath = outFile.Remove(dotIndex);
            
            // Check the format
            if (augmentedLocation.EndsWith(".pcit", false, null))
            {
                // The original and the extension are passed together so the engine can report
                // which augmented formats support this pair.
                List<IRPropertyContainer> fileList = new List<IRPropertyContainer>() { (IRPropertyContainer)pointCloud, (IRPropertyContainer)pointCloudExtension };
                if (CloudUtility.SupportedAugmentedFileFormatsFilter(fileList).Contains(".pcix"))
                {
                    // resultFile is set here, before the file exists, so it stays set even if
                    // creating the augmented container fails below.
                    resultFile = basePath + ".pcix";
                }
                else
                {
                    success = false;
                    SLog.Warn("Category extension on this *.pci file format is not supported");
                }
            }
            else if (augmentedLocation.EndsWith(".pcst", false, null))
            {
                List<IRPropertyContainer> fileList = new List<IRPropertyContainer>() { (IRPropertyContainer)pointCloud, (IRPropertyContainer)pointCloudExtension };
                if (CloudUtility.SupportedAugmentedFileFormatsFilter(fileList).Contains(".pcsx"))
                {
                    resultFile = basePath + ".pcsx";
                }
                else
                {
                    success = false;
                    SLog.Warn("Category extension on this *.pcs file format is not supported");
                }
            }
            else
            {
                success = false;
                SLog.Warn("Category extension on this file format is not supported");
            }

            if (success)
            {
                // Create the augmented point cloud..
                NVAggregateMemberSpecification referencedCloudSpec = new NVAggregateMemberSpecification();
                // Each member spec gets an empty property set; the original cloud goes first in
                // the list and the extension second.
                referencedCloudSpec.Container = (IRPropertyContainer)pointCloud;
                referencedCloudSpec.AggregatedProperties = new NVElementaryNamedValues();

                List<NVAggregateMemberSpecification> aggList = new List<NVAggregateMemberSpecification>(2);
                aggList.Add(referencedCloudSpec);

                NVAggregateMemberSpecification extensionSpec = new NVAggregateMemberSpecification();
                extensionSpec.Container = (IRPropertyContainer)pointCloudExtension;
                extensionSpec.AggregatedProperties = new NVElementaryNamedValues();
                aggList.Add(extensionSpec);

                // The augmented container is written to resultFile and disposed right away; only a
                // null return counts as failure.
                using (IRMutablePropertyContainer augmentedCloud = (IRMutablePropertyContainer)
                    CloudUtility.CreateAugmentedPropertyContainer(resultFile, aggList, new NVElementaryNamedValues()))
                {
                    if (augmentedCloud == null)
                    {
                        success = false;
                        SLog.Warn("Error while creating a new category field");
                    }                   
                }
            }
            return success;
        }

        #endregion
    }
}
