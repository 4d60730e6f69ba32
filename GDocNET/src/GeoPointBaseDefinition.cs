/*
 * Describes a point database and builds SQL text from it. GeoPointBaseDefinition owns a
 * GeoPointBaseTable. SetSelectColumns joins the table's ordered columns and its optional indexed
 * column into a comma-separated select list, and keeps it until GetSelectColumns reads it.
 * GeoPointBaseQuery keeps two ordered condition lists, polygon and ordinary. GetConditionList
 * renders both into one boolean expression, with AddConditionString appending each comparison to
 * the shared msConditionList builder. XmlSerializer attributes map the classes to XML, and members
 * marked XmlIgnore are never written or read.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using GDoc;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;

using Mimer.Mpm.Data;

/// <summary>
/// Metadata for one column; each property maps to an XML attribute of a Column element.
/// </summary>
public class GeoPointBaseColumn : IDisposable
{
	protected _GeoPointBaseType miDataType;
	protected string msName,msDescription;
	protected _GeoPointBaseTag miTag;
	protected _GeoPointBaseAlignment miAlignment;
	protected _GeoPointBaseState miState;
	protected short miLength,miPrecision;

	public GeoPointBaseColumn()
	{
		// Precision starts at -1 while the other numeric fields start at zero; AddColumn
		// overwrites it with the value its caller passes.
		miPrecision = -1;
	}

	private void DataMember()
	{}
	[XmlAttribute("Name")]
	public string Name
	{
		get
			{return msName;}
		set
			{msName = value;}
	}
	[XmlAttribute("Description")]
	public string Description
	{
		get
			{return msDescription;}
		set
			{msDescription = value;}
	}
	[XmlAttribute("Tag")]
	public _GeoPointBaseTag Tag
	{
		get
			{return miTag;}
		set
			{miTag = value;}
	}
	[XmlAttribute("Datatype")]
	public _GeoPointBaseType DataType
	{
		get
			{return miDataType;}
		set
			{miDataType = value;}
	}
	[XmlAttribute("Alignment")]
	public _GeoPointBaseAlignment Alignment
	{
		get
			{return miAlignment;}
		set
			{miAlignment = value;}
	}
	[XmlAttribute("State")]
	public _GeoPointBaseState State
	{
		get
			{return miState;}
		set
			{miState = value;}
	}
	[XmlAttribute("Length")]
	public short Length
	{
		get
			{return miLength;}
		set
			{miLength = value;}
	}
	[XmlAttribute("Precision")]
	public short Precision
	{
		get
			{return miPrecision;}
		set
			{miPrecision = value;}
	}
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
			DataMember();
	}
	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
		// KeepAlive keeps this object reachable until SuppressFinalize has returned.
		System.GC.KeepAlive(this);
	}
} //class GeoPointBaseColumn



/// <summary>
/// Wraps a single column position so it can be stored in the table's tagged-index list.
/// </summary>
public class TaggedIndex : IDisposable
{
	protected int miColumnIndex;

	public TaggedIndex()
	{}

	private void DataMember()
	{}
	[XmlAttribute("index")]
	public int ColumnIndex
	{
		get
			{return miColumnIndex;}
		set
			{miColumnIndex = value;}
	}
	protected virtual void Dispose(bool disposing)
	{
	}
	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}
} //class TaggedIndex


public class GeoPointBaseTable : IDisposable
{
	/// <summary>
	/// mColumns holds GeoPointBaseColumn items in insertion order, which becomes the order of the
	/// select list; mTaggedColumnIndex holds TaggedIndex items addressed by list position.
	/// </summary>
	protected ArrayList mColumns,mTaggedColumnIndex;
	protected string msIndexedColumn;

	public GeoPointBaseTable()
	{
		mColumns = new ArrayList();
		mTaggedColumnIndex = new ArrayList();
	}

	private void DataMember()
	{}

	/// <summary>
	/// Appends a new column built from the arguments without checking names, so adding the same
	/// name twice yields two entries and the name appears twice in the select list.
	/// </summary>
	public void AddColumn(string sname,string sdescription,
		_GeoPointBaseTag itag,
		_GeoPointBaseType itype,
		_GeoPointBaseAlignment ialignment,
		_GeoPointBaseState istate,
		short ilength,
		short iprecision)
	{
		GeoPointBaseColumn column = new GeoPointBaseColumn();
		column.Name = sname;
		column.Description = sdescription;
		column.Tag = itag;
		column.DataType = itype;
		column.Alignment = ialignment;
		column.State = istate;
		column.Length = ilength;
		column.Precision = iprecision;
		mColumns.Add(column);
	} 

	/// <summary>
	/// Only a getter exists; XmlSerializer adds to the returned list in place when reading, and
	/// Type tells it each Column element is a GeoPointBaseColumn.
	/// </summary>
	[XmlElement(ElementName = "Column", Type = typeof(GeoPointBaseColumn))]
	public ArrayList Columns
	{
		get
			{return mColumns;}
	}

	/// <summary>
	/// Not restored when the definition is read from XML; only AddTaggedIndex fills this list.
	/// </summary>
	[XmlIgnore]
	public ArrayList TaggedColumnIndex
	{
		get
			{return mTaggedColumnIndex;}
	}

	[XmlAttribute("IndexedColumn")]
	public string IndexedColumn
	{
		get
			{return msIndexedColumn;}
		set
			{msIndexedColumn = value;}
	}

	/// <summary>
	/// The list position of the new entry is the tag later passed to GetTaggedIndex: the first call
	/// stores tag 0, the second tag 1.
	/// </summary>
	public void AddTaggedIndex(int index)
	{
		TaggedIndex ti = new TaggedIndex();
		ti.ColumnIndex = index;
		mTaggedColumnIndex.Add(ti);
	}

	/// <summary>
	/// Looks up by list position, not by searching ColumnIndex values. A tag outside 0..Count-1
	/// makes ArrayList throw ArgumentOutOfRangeException. Example: after AddTaggedIndex(5) and then
	/// AddTaggedIndex(2), GetTaggedIndex(1) returns 2.
	/// </summary>
	public int GetTaggedIndex(int tag)
	{
		return (mTaggedColumnIndex[tag] as TaggedIndex).ColumnIndex;
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
			DataMember();
	}
	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
		System.GC.KeepAlive(this);
	}
} //class GeoPointBaseTable

[XmlRoot(ElementName = "GeoPointDatabaseDefinition", Namespace = "http://www.geodata.example")]
[Serializable()]
public class GeoPointBaseDefinition : IDisposable
{
	protected GeoPointBaseTable mTable;
	protected string msConnectionString;
	protected StringBuilder msSelectColumns;

	public GeoPointBaseDefinition()
	{
		mTable = new GeoPointBaseTable();
	}

	private void DataMember()
	{}

	/// <summary>
	/// Copies a null-terminated ANSI string from unmanaged memory into a managed string; a null
	/// pointer yields null.
	/// </summary>
	public unsafe void SetConnectionString(sbyte *pszconnstring)
	{
		msConnectionString = Marshal.PtrToStringAnsi((IntPtr)pszconnstring);
	}

	/// <summary>
	/// Kept out of XML, so it is set only through this property or SetConnectionString.
	/// </summary>
	[XmlIgnore]
	public string ConnectionString
	{
		get
			{return msConnectionString;}
		set
			{msConnectionString = value;}
	}

	[XmlElement("Table")]
	public GeoPointBaseTable Table
	{
		get
			{return mTable;}
		set
			{mTable = value;}
	}

	/// <summary>
	/// Rebuilds the list from scratch on each call, so it reflects the columns present at that
	/// moment; GetSelectColumns returns null until this has run once.
	/// </summary>
	public void SetSelectColumns()
	{
		msSelectColumns = new StringBuilder();
		for(int i = 0; i < mTable.Columns.Count; i++)
		{
			// The comma goes before every name except the first. Example: columns X, Y and Z with
			// IndexedColumn ID give "X,Y,Z,ID".
			if(i > 0)
				msSelectColumns.Append(",");
			GeoPointBaseColumn column = mTable.Columns[i] as GeoPointBaseColumn;
			msSelectColumns.Append(column.Name);
		}
		// The indexed column always follows a comma, so an empty table with IndexedColumn ID gives
		// ",ID".
		if(mTable.IndexedColumn != null)
		{
			msSelectColumns.Append(",");
			msSelectColumns.Append(mTable.IndexedColumn);
		}
	}

	/// <summary>
	/// Returns the builder the definition itself keeps, so a caller's edits remain visible until
	/// SetSelectColumns replaces it.
	/// </summary>
	public StringBuilder GetSelectColumns()
	{
		return msSelectColumns;
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
			DataMember();
	}
	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
		System.GC.KeepAlive(this);
	}
} //class GeoPointBaseDefinition

/// <summary>
/// One comparison. Column is the left operand and Condition picks the operator. Value1 is the right
/// operand, and Value2 is the upper bound read only by the BETWEEN forms. Numeric decides whether
/// values are quoted.
/// </summary>
[Serializable()]
public class GeoPointBaseCondition : IDisposable
{
	protected string msColumn;
	protected _GeoPointBaseCondition mCondition;
	protected _GeoPointBaseType mType;
	protected string msValue1,msValue2;
	protected bool mfNumeric;

	public GeoPointBaseCondition()
	{}

	private void DataMember()
	{}
	[XmlAttribute("Value1")]
	public string Value1
	{
		get
			{return msValue1;}
		set
			{msValue1 = value;}
	}
	[XmlAttribute("Value2")]
	public string Value2
	{
		get
			{return msValue2;}
		set
			{msValue2 = value;}
	}
	[XmlAttribute("Column")]
	public string Column
	{
		get
			{return msColumn;}
		set
			{msColumn = value;}
	}
	[XmlAttribute("Condition")]
	public _GeoPointBaseCondition Condition
	{
		get
			{return mCondition;}
		set
			{mCondition = value;}
	}
	[XmlAttribute("Type")]
	public _GeoPointBaseType Type
	{
		get
			{return mType;}
		set
			{mType = value;}
	}
	[XmlAttribute("Numeric")]
	public bool Numeric
	{
		get
			{return mfNumeric;}
		set
			{mfNumeric = value;}
	}
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
			DataMember();
	}
	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
		System.GC.KeepAlive(this);
	}
} //class GeoPointBaseCondition

[XmlRoot(ElementName = "GeoPointDatabaseQuery", Namespace = "http://www.geodata.example")]
[Serializable()]
public class GeoPointBaseQuery : IDisposable
{
	/// <summary>
	/// Both lists hold GeoPointBaseCondition items in insertion order; only mConditions goes to
	/// XML, as QueryCondition elements.
	/// </summary>
	protected ArrayList mConditions,mPolygonConditions;
	protected string msDatabaseName,msPolygonName;
	protected bool mfInvertPolygon;
	protected string msWHERE;
	protected bool mfUseWHERE;
	protected string msDescription;
	protected bool mfANDConditions;
	[XmlIgnore]
	protected StringBuilder msConditionList;

	public GeoPointBaseQuery()
	{
		mConditions = new ArrayList();
		mPolygonConditions = new ArrayList();
		// By default ordinary conditions are joined with AND, the free WHERE text is off and the
		// polygon is not inverted.
		mfANDConditions = true;
		mfUseWHERE = false;
		mfInvertPolygon = false;
	}

	private void DataMember()
	{}

	public void AddCondition(string sColumn,
		_GeoPointBaseCondition icond,
		_GeoPointBaseType idatatype,
		string sValue1,
		string sValue2,bool fnumeric)
	{
		GeoPointBaseCondition condition = new GeoPointBaseCondition();
		condition.Column = sColumn;
		condition.Condition = icond;
		condition.Type = idatatype;
		condition.Value1 = sValue1;
		condition.Value2 = sValue2;
		condition.Numeric = fnumeric;
		mConditions.Add(condition);
	}

	/// <summary>
	/// Same as AddCondition but appends to the polygon list, whose entries GetConditionList joins
	/// with AND and places ahead of the ordinary conditions.
	/// </summary>
	public void AddPolygonCondition(string sColumn,
		_GeoPointBaseCondition icond,
		_GeoPointBaseType idatatype,
		string sValue1,
		string sValue2,bool fnumeric)
	{
		GeoPointBaseCondition condition = new GeoPointBaseCondition();
		condition.Column = sColumn;
		condition.Condition = icond;
		condition.Type = idatatype;
		condition.Value1 = sValue1;
		condition.Value2 = sValue2;
		condition.Numeric = fnumeric;
		mPolygonConditions.Add(condition);
	}

	/// <summary>
	/// Empties both lists; DatabaseName, PolygonName, WHERE and the flags keep their values.
	/// </summary>
	public void ClearConditions()
	{
		mConditions.Clear();
		mPolygonConditions.Clear();
	}

	[XmlElement(ElementName = "QueryCondition", Type = typeof(GeoPointBaseCondition))]
	public ArrayList Condition
	{
		get
			{return mConditions;}
	}

	[XmlElement(ElementName = "DatabaseName", Type = typeof(string))]
	public string DatabaseName
	{
		get
			{return msDatabaseName;}
		set
			{msDatabaseName = value;}
	}

	[XmlElement(ElementName = "PolygonName", Type = typeof(string))]
	public string PolygonName
	{
		get
			{return msPolygonName;}
		set
			{msPolygonName = value;}
	}

	[XmlElement(ElementName = "InvertPolygon", Type = typeof(bool))]
	public bool InvertPolygon
	{
		get
			{return mfInvertPolygon;}
		set
			{mfInvertPolygon = value;}
	}

	[XmlElement(ElementName = "Description", Type = typeof(string))]
	public string Description
	{
		get
			{return msDescription;}
		set
			{msDescription = value;}
	}

	[XmlElement(ElementName = "WHEREClause", Type = typeof(string))]
	public string WHERE
	{
		get
			{return msWHERE;}
		set
			{msWHERE = value;}
	}

	[XmlElement(ElementName = "UseWHERE", Type = typeof(bool))]
	public bool UseWHERE
	{
		get
			{return mfUseWHERE;}
		set
			{mfUseWHERE = value;}
	}

	[XmlElement(ElementName = "ANDConditions", Type = typeof(bool))]
	public bool UseANDConditions
	{
		get
			{return mfANDConditions;}
		set
			{mfANDConditions = value;}
	}

	[XmlIgnore]
	public ArrayList PolygonCondition
	{
		get
			{return mPolygonConditions;}
	}

	/// <summary>
	/// Renders polygon conditions first, joined by AND, then ordinary conditions joined by AND or
	/// OR according to UseANDConditions. When both lists are non-empty the ordinary group is
	/// wrapped in parentheses so an OR inside it cannot bind to the polygon terms. Example: polygon
	/// P1, P2 and ordinary C1, C2 with OR give "P1 AND P2 AND ( C1 OR C2 ) ". Two empty lists give
	/// an empty builder. WHERE and UseWHERE are not read here.
	/// </summary>
	public StringBuilder GetConditionList()
	{
		// A new builder is needed before the loops because AddConditionString appends to this
		// field rather than returning text.
		msConditionList = new StringBuilder();
		int index = 0;
		for(int i = 0; i < mPolygonConditions.Count; i++)
		{
			if(index > 0)
				msConditionList.Append(" AND ");
			index++;
			GeoPointBaseCondition cond = mPolygonConditions[i] as GeoPointBaseCondition;
			AddConditionString(cond.Column,cond.Condition,cond.Type,cond.Value1,cond.Value2,cond.Numeric);
		}
		if(mPolygonConditions.Count > 0 && mConditions.Count > 0)
			msConditionList.Append(" AND ( ");	
		// Resetting index means the first ordinary condition gets no joining keyword in front of
		// it.
		index = 0;
		for(int i = 0; i < mConditions.Count; i++)
		{
			if(index > 0)
			{
				if(mfANDConditions == true)
					msConditionList.Append(" AND ");
				else
					msConditionList.Append(" OR ");
			}
			index++;
			GeoPointBaseCondition cond = mConditions[i] as GeoPointBaseCondition;
			AddConditionString(cond.Column,cond.Condition,cond.Type,cond.Value1,cond.Value2,cond.Numeric);
		}
		if(mPolygonConditions.Count > 0 && mConditions.Count > 0)
			msConditionList.Append(" ) ");	
		return msConditionList;
	}

	/// <summary>
	/// Doubles each single quote so the value stays one SQL string literal, e.g. O'Neil becomes
	/// O''Neil. Null passes through, and StringBuilder.Append of null appends nothing.
	/// </summary>
	private static string EscapeQuotes(string value)
	{
		return value == null ? null : value.Replace("'", "''");
	}

	/// <summary>
	/// Text that parses as a floating-point number in invariant culture, such as "12.5" or "-3e2",
	/// is left unquoted. Anything else, such as "12,5" or "abc", is escaped and quoted as a string
	/// literal. Null returns null.
	/// </summary>
	private static string NumericValue(string value)
	{
		double number;
		if (value == null || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			return value;
		return "'" + EscapeQuotes(value) + "'";
	}
        
	/// <summary>
	/// Appends the column name, then the operator, then the value or values. Non-numeric values are
	/// quoted and escaped, and numeric ones go through NumericValue. Example: column H,
	/// GeoPB_Between, numeric, values 10 and 20 give "H BETWEEN 10 AND 20". An operator missing
	/// from the switch leaves only the column name. The return value is always true.
	/// </summary>
	protected bool AddConditionString(string sColumn,
		_GeoPointBaseCondition icond,
		_GeoPointBaseType idatatype,
		string sValue1,
		string sValue2,bool fnumeric)
	{
		msConditionList.Append(sColumn);
		switch (icond)
		{
			// Text equality uses LIKE, so pattern characters in Value1 act as wildcards rather
			// than literal characters.
			case _GeoPointBaseCondition.GeoPB_Equal:
				if(fnumeric == false)
				{
					msConditionList.Append(" LIKE ");
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue1));
					msConditionList.Append("'");
				}
				else
				{
					msConditionList.Append(" = ");
					msConditionList.Append(NumericValue(sValue1));
				}
				break;
			case _GeoPointBaseCondition.GeoPB_NotEqual:
				// NOT LIKE for text and <> for numbers, matching the Equal case.
				msConditionList.Append(fnumeric == false ? " NOT LIKE " : " <> ");
				if(fnumeric == false)
				{
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue1));
					msConditionList.Append("'");
				}
				else
				{
					msConditionList.Append(NumericValue(sValue1));
				}
				break;
			case _GeoPointBaseCondition.GeoPB_Greater:
				msConditionList.Append(" > ");
				if(fnumeric == false)
				{
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue1));
					msConditionList.Append("'");
				}
				else
				msConditionList.Append(NumericValue(sValue1));
				break;
			case _GeoPointBaseCondition.GeoPB_Less:
				msConditionList.Append(" < ");
				if(fnumeric == false)
				{
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue1));
					msConditionList.Append("'");
				}
				else
				msConditionList.Append(NumericValue(sValue1));
				break;
			case _GeoPointBaseCondition.GeoPB_GreaterEqual:
				msConditionList.Append(" >= ");
				if(fnumeric == false)
				{
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue1));
					msConditionList.Append("'");
				}
				else
					msConditionList.Append(NumericValue(sValue1));
				break;
			case _GeoPointBaseCondition.GeoPB_LessEqual:
				msConditionList.Append(" <= ");
				if(fnumeric == false)
				{
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue1));
					msConditionList.Append("'");
				}
				else
				msConditionList.Append(NumericValue(sValue1));
				break;
			// Both bounds are written here; Value2 is read only by the two BETWEEN cases.
			case _GeoPointBaseCondition.GeoPB_Between:
				msConditionList.Append(" BETWEEN ");
				if(fnumeric == false)
				{
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue1));
					msConditionList.Append("'");
					msConditionList.Append(" AND ");
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue2));
					msConditionList.Append("'");
				}
				else
				{
					msConditionList.Append(NumericValue(sValue1));
					msConditionList.Append(" AND ");
					msConditionList.Append(NumericValue(sValue2));
				}
				break;
			case _GeoPointBaseCondition.GeoPB_NotBetween:
				msConditionList.Append(" NOT BETWEEN ");
				if(fnumeric == false)
				{
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue1));
					msConditionList.Append("'");
					msConditionList.Append(" AND ");
					msConditionList.Append("'");
					msConditionList.Append(EscapeQuotes(sValue2));
					msConditionList.Append("'");
				}
				else
				{
					msConditionList.Append(NumericValue(sValue1));
					msConditionList.Append(" AND ");
					msConditionList.Append(NumericValue(sValue2));
				}
				break;
		}
		return true;
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
			DataMember();
	}
	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
		System.GC.KeepAlive(this);
	}
} //class GeoPointBaseQuery
