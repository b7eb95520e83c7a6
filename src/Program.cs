namespace PGDBconverterExe
{
    using System;
    using System.IO;
    using OSGeo.GDAL;
    using OSGeo.OGR;
    using OSGeo.OSR;
    using System.Collections;

    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // add needed gdal libraries to environment
                string sPath = System.Environment.GetEnvironmentVariable("PATH");
                // The third argument is the GDAL installation directory; a missing argument throws
                // and ends the run with exit code 10.
                GdalPath = args[2];

                // test with a known location to make sure GDAL libraries are available
                FileInfo gfi = new FileInfo(GdalPath);

                // directory
                if ((gfi.Attributes & System.IO.FileAttributes.Directory) > 0)
                {
                    // The trailing semicolon makes the Contains test match a whole PATH entry
                    // rather than a prefix of a longer one.
                    string sPathAdd = GdalPath + @";";
                    if (sPath.Contains(sPathAdd) == false)
                    {
                        sPath = sPathAdd + ";" + sPath;
                        Environment.SetEnvironmentVariable("PATH", sPath);
                    }

                    // for migrated gdal and proj libraries to new locations
                    string sGDALData = Path.Combine(GdalPath, "gdal-data");
                    Environment.SetEnvironmentVariable("GDAL_DATA", sGDALData);
                    Gdal.SetConfigOption("GDAL_DATA", sGDALData);

                    string sGDALDriverPath = Path.Combine(GdalPath, "gdalplugins");
                    Environment.SetEnvironmentVariable("GDAL_DRIVER_PATH", sGDALDriverPath);
                    Gdal.SetConfigOption("GDAL_DRIVER_PATH", sGDALDriverPath);

                    string sPROJLib = Path.Combine(GdalPath, "projlib");
                    Environment.SetEnvironmentVariable("PROJ_LIB", sPROJLib);
                    Gdal.SetConfigOption("PROJ_LIB", sPROJLib);
                    // PROJ searches this path directly, so the setting applies even where the
                    // PROJ_LIB variable is read only at start-up.
                    Osr.SetPROJSearchPath(sPROJLib);

                    // force caching to be as large as possible for performance
                    Gdal.SetConfigOption("GDAL_CACHEMAX", "100000");

                    // force temporary directory to be C root if disk space
                    Gdal.SetConfigOption("CPL_TMPDIR", @"C:\");

                    // disable check for free space, so file size greater than 4 GB are possible
                    Gdal.SetConfigOption("CHECK_DISK_FREE_SPACE", "FALSE");

                    SpatialReference Proj4326 = new SpatialReference("");
                    Proj4326.ImportFromEPSG(4326);

                    // register all OGR drivers
                    Ogr.RegisterAll();
                    Gdal.AllRegister();
                }
            }
            catch (Exception)
            {
                // Exit code 10 means set-up failed; 2 means a layer copy failed; 1 means the
                // conversion finished; 0 means the output already existed and nothing was done.
                return 10;
            }

            // never overwrite an existing file geodatabase
            if (Directory.Exists(args[1])) return 0;

            // create file geodatabase file
            DataSource outputDataSource = Ogr.GetDriverByName("FileGDB")?.CreateDataSource(args[1], new string[] { });
            if (outputDataSource == null) return 10;

            // try to open as personnel geodatabase using OGR PGeo driver
            DataSource inputDataSource = Ogr.GetDriverByName("PGeo")?.Open(args[0], 0);

            // if could not open as a personnel geodatabase, open as ODBC connection
            if (inputDataSource == null) inputDataSource = Ogr.GetDriverByName("ODBC")?.Open(args[0], 0);

            // neither driver opened the input: set-up failed
            if (inputDataSource == null) return 10;

            // set for progress
            int a, i = inputDataSource.GetLayerCount();

            // lets do the magic
            for (a = 0; a < i; a++)
            {
                // get a layer
                Layer inputDataLayer = inputDataSource.GetLayerByIndex(a);

                // determine if there are multiple OBJECTID columns
                int iObjectIdCount = 0;
                for (int j = 0; j < inputDataLayer.GetLayerDefn().GetFieldCount(); j++)
                {
                    if (inputDataLayer.GetLayerDefn().GetFieldDefn(j).GetName().StartsWith("OBJECTID"))
                    {
                        iObjectIdCount++;
                    }
                }

                // skip table if it has multiple OBJECTID columns
                if (iObjectIdCount > 1) continue;

                string sTableName = inputDataLayer.GetName();

                // skip Esri ArcMap internal, attribute index tables, or selection tables
                if (sTableName.ToUpper().StartsWith("GDB_") == true ||
                    sTableName.ToUpper().EndsWith("_INDEX") == true ||
                    sTableName.ToUpper() == "SELECTEDOBJECTS" ||
                    sTableName.ToUpper() == "SELECTIONS")
                {
                    continue;
                }

                // if contains geometry column ...
                Feature testFeature = inputDataLayer.GetNextFeature();
                if (testFeature == null)
                {
                    continue;
                }

                Geometry testGeometry = testFeature.GetGeometryRef();
                // Rewinds so CopyLayer starts from the first feature, including the one just read
                // for the test.
                inputDataLayer.ResetReading();

                if (testGeometry != null)
                {
                    // create feature class
                    Layer outputDataLayer = outputDataSource.CreateLayer(sTableName, testGeometry.GetSpatialReference(), testGeometry.GetGeometryType(), new string[] { });

                    // call to copy input attributes and feature to output
                    if (!CopyLayer(inputDataLayer, outputDataLayer, false))
                    {
                        // Closing both data sources writes what was copied so far to the output.
                        outputDataSource.Dispose();
                        inputDataSource.Dispose();
                        return 2;
                    }
                }
                else
                {
                    // create table
                    Layer outputDataLayer = outputDataSource.CreateLayer(sTableName,
                        null, wkbGeometryType.wkbNone, new string[] { });

                    // call to copy input attributes and feature to output
                    if (!CopyLayer(inputDataLayer, outputDataLayer, true))
                    {
                        outputDataSource.Dispose();
                        inputDataSource.Dispose();
                        return 2;
                    }
                }

                inputDataLayer.Dispose();
            }

            // Flushing before Dispose makes sure pending features are written to the file
            // geodatabase before the tool exits.
            outputDataSource.FlushCache();
            outputDataSource.Dispose();

            inputDataSource.FlushCache();
            inputDataSource.Dispose();

            return 1;
        }

        /// <summary>
        /// Returns false only when setting up the columns or counting the features throws; a
        /// failure on a single feature is swallowed and that feature is skipped, so true does not
        /// mean every row was copied.
        /// </summary>
        private static bool CopyLayer(Layer inputDataLayer, Layer newLayer, bool table = false)
        {
            long number_of_features_in_layer = 0;
            try
            {

                // create a sorted list of attribute columns to add to output
                SortedList addColumnNames = new SortedList(StringComparer.InvariantCultureIgnoreCase);

                // try to add attribute columns in addColumnNames
                for (int i = 0; i < inputDataLayer.GetLayerDefn().GetFieldCount(); i++)
                {
                    // OBJECTID columns are not copied, the output creates its own
                    string sFieldName = inputDataLayer.GetLayerDefn().GetFieldDefn(i).GetName();
                    // Uses the same case-sensitive prefix test as Main, so a field named
                    // "ObjectId" is copied as an ordinary attribute.
                    if (sFieldName.StartsWith("OBJECTID")) continue;

                    // add to sorted list
                    addColumnNames.Add(sFieldName, sFieldName);

                    // 64 bit integer columns are created as 32 bit integer columns
                    FieldType ft = inputDataLayer.GetLayerDefn().GetFieldDefn(i).GetFieldType();
                    FieldDefn fd = null;
                    if (ft == FieldType.OFTInteger64)
                    {
                        fd = new FieldDefn(sFieldName, FieldType.OFTInteger);
                    }
                    else
                    {
                        fd = new FieldDefn(sFieldName, ft);
                    }

                    // The second argument asks OGR to approximate the field when the driver cannot
                    // create it exactly.
                    newLayer.CreateField(fd, 1);
                }

                // reset to first feature
                inputDataLayer.ResetReading();

                Feature osgeo_feature_in = null;
                Geometry osgeo_feature_geometry = null;
                // The loop runs this many times and calls GetNextFeature each time, so the count
                // must match what the reader returns; a null feature here throws and ends the copy
                // with false.
                number_of_features_in_layer = inputDataLayer.GetFeatureCount(1);
                // for each feature ...
                for (int j = 0; j < number_of_features_in_layer; j++)
                {
                    osgeo_feature_in = inputDataLayer.GetNextFeature();
                    osgeo_feature_geometry = osgeo_feature_in.GetGeometryRef();

                    // if not working with a table and the geometry is null, go on to the next geometry ...
                    if (table == false && osgeo_feature_geometry == null)
                    {
                        continue;
                    }

                    try
                    {
                        // repair invalid geometry with a zero distance buffer
                        if (osgeo_feature_geometry != null && osgeo_feature_geometry.IsValid() == false)
                        {
                            // A zero distance buffer rebuilds the shape as a valid one; if it
                            // throws, the feature is dropped rather than written invalid.
                            osgeo_feature_geometry = osgeo_feature_geometry.Buffer(0.0, 30);
                        }
                    }
                    catch
                    {
                        continue;
                    }
                    
                    try
                    {

                        // create new output_feature
                        Feature osgeo_feature_out = new Feature(newLayer.GetLayerDefn());

                        // copy geometry from osgeo_feature_in to osgeo_feature_out
                        if (table == false)
                        {
                            osgeo_feature_out.SetGeometry(osgeo_feature_geometry);
                        }

                        // for each desired column, set the attribute to output
                        for (int col = 0; col < addColumnNames.Count; col++)
                        {
                            // copy attribute from osgeo_feature_in to osgeo_feature_out
                            // Values are read and written as strings, leaving the conversion back
                            // to the column type to OGR; a 64 bit value that does not fit the 32
                            // bit output column cannot be stored as is.
                            string s = osgeo_feature_in.GetFieldAsString(addColumnNames.GetKey(col).ToString());
                            osgeo_feature_out.SetField(addColumnNames.GetByIndex(col).ToString(), s);
                        }

                        //  Create output Feature
                        newLayer.CreateFeature(osgeo_feature_out);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public static string GdalPath = "";

    }
}
