// Stand-in for GDAL's C# bindings (OSGeo.GDAL, OSGeo.OGR, OSGeo.OSR), which no registry reached here
// serves. It holds only the members that Program.cs calls; each calls GDAL's C API in Debian's libgdal
// (libgdal.so.32), so GDAL does all the work. As in GDAL's bindings, a call that returns an OGRErr
// other than 0 throws ApplicationException, and a NULL handle comes back as null.
// Esri's FileGDB driver (its proprietary SDK) is not in Debian's GDAL: GetDriverByName("FileGDB")
// hands on to GDAL's own OpenFileGDB driver, which writes file geodatabases.
using System;
using System.Runtime.InteropServices;
using OSGeo.OGR;
using OSGeo.OSR;
using static OSGeo.C;

namespace OSGeo
{
    // One GDAL handle, freed with free where the caller owns it; parent keeps what it belongs to alive.
    sealed class Handle : SafeHandle
    {
        readonly Action<IntPtr> free;
        readonly object parent;
        internal static readonly Handle None = new Handle(IntPtr.Zero, null, null);

        internal Handle(IntPtr h, Action<IntPtr> free, object parent) : base(IntPtr.Zero, true)
        {
            SetHandle(h);
            this.free = free;
            this.parent = parent;
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            free?.Invoke(handle);
            return true;
        }
    }

    static class C
    {
        const string L = "libgdal.so.32";
        [DllImport(L)] internal static extern void CPLSetConfigOption(string key, string value);
        [DllImport(L)] internal static extern void GDALAllRegister();
        [DllImport(L)] internal static extern void OSRSetPROJSearchPaths(string[] paths);
        [DllImport(L)] internal static extern IntPtr OSRNewSpatialReference(string wkt);
        [DllImport(L)] internal static extern int OSRImportFromEPSG(Handle srs, int code);
        [DllImport(L)] internal static extern void OSRRelease(IntPtr srs);
        [DllImport(L)] internal static extern void OGRRegisterAll();
        [DllImport(L)] internal static extern IntPtr OGRGetDriverByName(string name);
        [DllImport(L)] internal static extern IntPtr OGR_Dr_CreateDataSource(IntPtr driver, string name, string[] options);
        [DllImport(L)] internal static extern IntPtr OGR_Dr_Open(IntPtr driver, string name, int update);
        [DllImport(L)] internal static extern int OGR_DS_GetLayerCount(Handle ds);
        [DllImport(L)] internal static extern IntPtr OGR_DS_GetLayer(Handle ds, int index);
        [DllImport(L)] internal static extern IntPtr OGR_DS_CreateLayer(Handle ds, string name, Handle srs, wkbGeometryType type, string[] options);
        [DllImport(L)] internal static extern int GDALFlushCache(Handle ds);
        [DllImport(L)] internal static extern void GDALClose(IntPtr ds);
        [DllImport(L)] internal static extern IntPtr OGR_L_GetLayerDefn(Handle layer);
        [DllImport(L)] internal static extern IntPtr OGR_L_GetName(Handle layer);
        [DllImport(L)] internal static extern IntPtr OGR_L_GetNextFeature(Handle layer);
        [DllImport(L)] internal static extern void OGR_L_ResetReading(Handle layer);
        [DllImport(L)] internal static extern int OGR_L_CreateField(Handle layer, Handle field, int approxOK);
        [DllImport(L)] internal static extern long OGR_L_GetFeatureCount(Handle layer, int force);
        [DllImport(L)] internal static extern int OGR_L_CreateFeature(Handle layer, Handle feature);
        [DllImport(L)] internal static extern int OGR_FD_GetFieldCount(Handle defn);
        [DllImport(L)] internal static extern IntPtr OGR_FD_GetFieldDefn(Handle defn, int index);
        [DllImport(L)] internal static extern IntPtr OGR_Fld_Create(string name, FieldType type);
        [DllImport(L)] internal static extern void OGR_Fld_Destroy(IntPtr field);
        [DllImport(L)] internal static extern IntPtr OGR_Fld_GetNameRef(Handle field);
        [DllImport(L)] internal static extern FieldType OGR_Fld_GetType(Handle field);
        [DllImport(L)] internal static extern IntPtr OGR_F_Create(Handle defn);
        [DllImport(L)] internal static extern void OGR_F_Destroy(IntPtr feature);
        [DllImport(L)] internal static extern IntPtr OGR_F_GetGeometryRef(Handle feature);
        [DllImport(L)] internal static extern int OGR_F_GetFieldIndex(Handle feature, string name);
        [DllImport(L)] internal static extern IntPtr OGR_F_GetFieldAsString(Handle feature, int index);
        [DllImport(L)] internal static extern void OGR_F_SetFieldString(Handle feature, int index, string value);
        [DllImport(L)] internal static extern int OGR_F_SetGeometry(Handle feature, Handle geometry);
        [DllImport(L)] internal static extern IntPtr OGR_G_GetSpatialReference(Handle geometry);
        [DllImport(L)] internal static extern wkbGeometryType OGR_G_GetGeometryType(Handle geometry);
        [DllImport(L)] internal static extern int OGR_G_IsValid(Handle geometry);
        [DllImport(L)] internal static extern IntPtr OGR_G_Buffer(Handle geometry, double distance, int quadSegs);
        [DllImport(L)] internal static extern void OGR_G_DestroyGeometry(IntPtr geometry);

        internal static int Check(int err) => err == 0 ? 0 : throw new ApplicationException("OGR error " + err);
        internal static string Str(IntPtr s) => Marshal.PtrToStringUTF8(s);
        internal static string[] NullEnded(string[] list) => [.. list ?? [], null];
        internal static T Wrap<T>(IntPtr h, Func<IntPtr, T> make) where T : class => h == IntPtr.Zero ? null : make(h);
    }
}

namespace OSGeo.GDAL
{
    public static class Gdal
    {
        public static void SetConfigOption(string key, string value) => CPLSetConfigOption(key, value);
        public static void AllRegister() => GDALAllRegister();
    }
}

namespace OSGeo.OSR
{
    public static class Osr
    {
        public static void SetPROJSearchPath(string path) => OSRSetPROJSearchPaths([path, null]);
    }

    public class SpatialReference
    {
        internal readonly Handle h;
        internal SpatialReference(Handle h) { this.h = h; }
        public SpatialReference(string wkt) : this(new Handle(OSRNewSpatialReference(wkt), OSRRelease, null)) { }
        public int ImportFromEPSG(int code) => Check(OSRImportFromEPSG(h, code));
    }
}

namespace OSGeo.OGR
{
    /// <summary>
    /// GDAL's binding names every OGR field type, including OFTString and OFTReal, but this stub
    /// names only these two, so any other type read from a layer comes back as an unnamed enum
    /// value.
    /// </summary>
    public enum FieldType { OFTInteger = 0, OFTInteger64 = 12 }

    /// <summary>
    /// GDAL's binding names every geometry type, but this stub names only wkbNone and the ZM types.
    /// A plain Point (1) returned by OGR_G_GetGeometryType still arrives here, but only as an
    /// unnamed value.
    /// </summary>
    public enum wkbGeometryType
    {
        wkbNone = 100, wkbPointZM = 3001, wkbLineStringZM = 3002, wkbPolygonZM = 3003,
        wkbMultiPointZM = 3004, wkbMultiLineStringZM = 3005, wkbMultiPolygonZM = 3006
    }

    public static class Ogr
    {
        public static void RegisterAll() => OGRRegisterAll();

        public static Driver GetDriverByName(string name)
        {
            IntPtr h = OGRGetDriverByName(name);
            if (h == IntPtr.Zero && name == "FileGDB") h = OGRGetDriverByName("OpenFileGDB");
            return Wrap(h, d => new Driver(d));
        }
    }

    // Drivers live as long as GDAL itself.
    public class Driver
    {
        readonly IntPtr h;
        internal Driver(IntPtr h) { this.h = h; }
        public DataSource CreateDataSource(string name, string[] options) => DataSource.Owned(OGR_Dr_CreateDataSource(h, name, NullEnded(options)));
        public DataSource Open(string name, int update) => DataSource.Owned(OGR_Dr_Open(h, name, update));
    }

    public class DataSource : IDisposable
    {
        readonly Handle h;
        DataSource(IntPtr h) { this.h = new Handle(h, GDALClose, null); }
        internal static DataSource Owned(IntPtr h) => Wrap(h, d => new DataSource(d));
        public int GetLayerCount() => OGR_DS_GetLayerCount(h);
        public Layer GetLayerByIndex(int index) => Wrap(OGR_DS_GetLayer(h, index), l => new Layer(l, this));
        public Layer CreateLayer(string name, SpatialReference srs, wkbGeometryType type, string[] options) =>
            Wrap(OGR_DS_CreateLayer(h, name, srs?.h ?? Handle.None, type, NullEnded(options)), l => new Layer(l, this));
        public void FlushCache() => GDALFlushCache(h);
        public void Dispose() => h.Dispose();
    }

    // A layer belongs to its data source, which frees it.
    public class Layer : IDisposable
    {
        readonly Handle h;
        internal Layer(IntPtr h, DataSource ds) { this.h = new Handle(h, null, ds); }
        public FeatureDefn GetLayerDefn() => new FeatureDefn(new Handle(OGR_L_GetLayerDefn(h), null, this));
        public string GetName() => Str(OGR_L_GetName(h));
        public Feature GetNextFeature() => Wrap(OGR_L_GetNextFeature(h), f => new Feature(new Handle(f, OGR_F_Destroy, null)));
        public void ResetReading() => OGR_L_ResetReading(h);
        public int CreateField(FieldDefn field, int approxOK) => Check(OGR_L_CreateField(h, field.h, approxOK));
        public long GetFeatureCount(int force) => OGR_L_GetFeatureCount(h, force);
        public int CreateFeature(Feature feature) => Check(OGR_L_CreateFeature(h, feature.h));
        public void Dispose() => h.Dispose();
    }

    public class FeatureDefn
    {
        internal readonly Handle h;
        internal FeatureDefn(Handle h) { this.h = h; }
        public int GetFieldCount() => OGR_FD_GetFieldCount(h);
        public FieldDefn GetFieldDefn(int index) => new FieldDefn(new Handle(OGR_FD_GetFieldDefn(h, index), null, this));
    }

    public class FieldDefn
    {
        internal readonly Handle h;
        internal FieldDefn(Handle h) { this.h = h; }
        public FieldDefn(string name, FieldType type) : this(new Handle(OGR_Fld_Create(name, type), OGR_Fld_Destroy, null)) { }
        public string GetName() => Str(OGR_Fld_GetNameRef(h));
        public FieldType GetFieldType() => OGR_Fld_GetType(h);
    }

    public class Feature
    {
        internal readonly Handle h;
        internal Feature(Handle h) { this.h = h; }
        public Feature(FeatureDefn defn) : this(new Handle(OGR_F_Create(defn.h), OGR_F_Destroy, null)) { }
        public Geometry GetGeometryRef() => Wrap(OGR_F_GetGeometryRef(h), g => new Geometry(new Handle(g, null, this)));
        public string GetFieldAsString(string name) => Str(OGR_F_GetFieldAsString(h, OGR_F_GetFieldIndex(h, name)));
        public void SetField(string name, string value) => OGR_F_SetFieldString(h, OGR_F_GetFieldIndex(h, name), value);
        public int SetGeometry(Geometry geometry) => Check(OGR_F_SetGeometry(h, geometry?.h ?? Handle.None));
    }

    public class Geometry
    {
        internal readonly Handle h;
        internal Geometry(Handle h) { this.h = h; }
        public SpatialReference GetSpatialReference() => Wrap(OGR_G_GetSpatialReference(h), s => new SpatialReference(new Handle(s, null, this)));
        public wkbGeometryType GetGeometryType() => OGR_G_GetGeometryType(h);
        public bool IsValid() => OGR_G_IsValid(h) != 0;
        public Geometry Buffer(double distance, int quadSegs) => Wrap(OGR_G_Buffer(h, distance, quadSegs), g => new Geometry(new Handle(g, OGR_G_DestroyGeometry, null)));
    }
}
