// The enums of the native program's GDoc namespace, as the files name and number them.
namespace GDoc
{
    /// <summary>
    /// Each value has two names: MIMER_ODBC equals GEO_DB_POINT_MIMER and SQLNCLI equals
    /// GEO_DB_POINT_MSTSQL, so a switch can hold a case for only one name of each pair.
    /// </summary>
    public enum Geo_DB_PointType { MIMER_ODBC = 0, GEO_DB_POINT_MIMER = 0, SQLNCLI = 1, GEO_DB_POINT_MSTSQL = 1 }

    public enum _GeoPointBaseCondition
    {
        GeoPB_Equal, GeoPB_Not_Equal, GeoPB_Greater, GeoPB_Less, GeoPB_Greater_Equal, GeoPB_Less_Equal, GeoPB_Between, GeoPB_Not_Between,
        GeoPB_NotEqual = GeoPB_Not_Equal, GeoPB_GreaterEqual = GeoPB_Greater_Equal, GeoPB_LessEqual = GeoPB_Less_Equal, GeoPB_NotBetween = GeoPB_Not_Between
    }

    public enum _GeoPointBaseType { GeoPB_String = 1, GeoPB_Date = 5, GeoPB_Decimal = 6, GeoPB_Double = 7, GeoPB_Time = 16, GeoPB_DateTime = 17 }

    /// <summary>
    /// ReadDatabaseDefinition makes one index slot per member in this order, so GeoPB_Name is slot
    /// 0 and GeoPB_Date is slot 5.
    /// </summary>
    public enum _GeoPointBaseTag { GeoPB_Name, GeoPB_North, GeoPB_East, GeoPB_Height, GeoPB_Code, GeoPB_Date }

    public enum _GeoPointBaseAlignment { GeoPB_Left, GeoPB_Center, GeoPB_Right }

    public enum _GeoPointBaseState { GeoPB_Visible, GeoPB_Hidden, GeoPB_ReadOnly }
}
