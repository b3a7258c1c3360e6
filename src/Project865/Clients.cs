// The service clients of Project865: each reads and saves one entity in its table of the site's database.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using Project865.Business.Entities;
using Project865.Business.Entities.Generated;

namespace Project865.Service.Client
{
    public static class CAppManager
    {
        // Project865.DbProvider (an ADO.NET provider's invariant name) and Project865.ConnectionString
        public static NameValueCollection AppSettings
        {
            // Each read goes back to ConfigurationManager, so GetAll always uses the application's
            // own config, while Save uses whatever settings its caller hands it.
            get { return ConfigurationManager.AppSettings; }
        }
    }

    // The table of TEntity is its name without "CE"; a property named as one of its columns is stored there.
    public abstract class CSCBase865<TClient, TEntity, TList>
        where TClient : new()
        where TEntity : new()
        where TList : List<TEntity>, new()
    {
        /// <summary>
        /// Each closed generic type has its own static field, so each client class gets one shared
        /// instance, built when that type is first used. Its column cache m_oColumns is shared by
        /// every caller of that instance.
        /// </summary>
        private static readonly TClient m_oInstance = new TClient();

        /// <summary>
        /// The table name is the entity type name without its first two characters; for example,
        /// CECity865 gives City865.
        /// </summary>
        private readonly string m_sTable = typeof(TEntity).Name.Substring(2);
        /// <summary>
        /// GetProperty gives null when the entity has no property with this exact name, and Save
        /// then fails when it reads the key.
        /// </summary>
        private readonly PropertyInfo m_oKey;
        private readonly string m_sSelect;
        // The properties stored in the table but the key, read from the table at the first save
        private List<string> m_oColumns;

        protected CSCBase865(string sKey, string sSelect)
        {
            m_oKey = typeof(TEntity).GetProperty(sKey);
            // Save appends " WHERE table.key = n" to this select, so a custom select must be one
            // that a WHERE clause can still follow.
            m_sSelect = sSelect ?? "SELECT * FROM " + m_sTable;
        }

        public static TClient Instance()
        {
            return m_oInstance;
        }

        /// <summary>
        /// Each row becomes a new entity through Fill. Columns with no matching property are
        /// ignored, and NULL columns leave the property at its default.
        /// </summary>
        public TList GetAll()
        {
            TList oAll = new TList();
            using (DbConnection oConnection = Open(CAppManager.AppSettings))
            {
                Read(oConnection, m_sSelect, oRecord =>
                {
                    TEntity oEntity = new TEntity();
                    Fill(oRecord, oEntity);
                    oAll.Add(oEntity);
                });
            }
            return oAll;
        }

        public TEntity Save(NameValueCollection oSettings, TEntity oEntity, string sNote)
        {
            return Save(oSettings, oEntity, sNote, false);
        }

        // A key of 0 or null inserts the entity and sets its new key; any other key updates that row.
        // bNoHistory leaves the save out of the change history.
        public TEntity Save(NameValueCollection oSettings, TEntity oEntity, string sNote, bool bNoHistory)
        {
            using (DbConnection oConnection = Open(oSettings))
            {
                // The column list is built once, at this instance's first save, and reused for
                // every later save whatever settings are passed.
                if (m_oColumns == null)
                {
                    List<string> oColumns = new List<string>();
                    // LIMIT 0 returns no rows, but the reader still reports the table's column
                    // names.
                    using (DbDataReader oReader = Command(oConnection, "SELECT * FROM " + m_sTable + " LIMIT 0").ExecuteReader())
                    {
                        for (int i = 0; i < oReader.FieldCount; i++)
                        {
                            PropertyInfo oProperty = typeof(TEntity).GetProperty(oReader.GetName(i));
                            // Property lookup is case-sensitive, so a column is stored only if its
                            // name matches a property exactly. The key is left out, so INSERT lets
                            // the database assign it and UPDATE never changes it.
                            if (oProperty != null && oProperty != m_oKey)
                            {
                                oColumns.Add(oProperty.Name);
                            }
                        }
                    }
                    m_oColumns = oColumns;
                }

                DbCommand oCommand = oConnection.CreateCommand();
                foreach (string sColumn in m_oColumns)
                {
                    // Parameter names equal the column names, which is what the @Column
                    // placeholders in both statements below rely on. A null value is sent as
                    // DBNull.
                    Parameter(oCommand, sColumn, typeof(TEntity).GetProperty(sColumn).GetValue(oEntity));
                }

                // A null key counts as 0. For example, a CEDRGTypeGroupEstimate865 whose
                // TransactionID is null, or a CEState865 whose StateID is 0, takes the INSERT
                // branch.
                long iKey = Convert.ToInt64(m_oKey.GetValue(oEntity) ?? 0);
                if (iKey == 0)
                {
                    oCommand.CommandText = "INSERT INTO " + m_sTable + " (" + string.Join(", ", m_oColumns) + ") VALUES (@" + string.Join(", @", m_oColumns) + ")";
                    oCommand.ExecuteNonQuery();
                    // SQLite's last_insert_rowid is per connection, so it has to run on this same
                    // connection straight after the insert.
                    iKey = Convert.ToInt64(Command(oConnection, "SELECT last_insert_rowid()").ExecuteScalar());
                    // The rowid comes back as a long, and ChangeType narrows it to the key's type.
                    // For example, 42L becomes the int 42 for an int? TransactionID. A rowid above
                    // int.MaxValue throws OverflowException here.
                    m_oKey.SetValue(oEntity, Convert.ChangeType(iKey, Nullable.GetUnderlyingType(m_oKey.PropertyType) ?? m_oKey.PropertyType));
                }
                else
                {
                    // For example, a state gives "UPDATE State865 SET Name = @Name, Acronym =
                    // @Acronym WHERE StateID = @Key" (assuming those are its columns). If no row
                    // has that key, nothing changes: the history row is still written, and the
                    // entity comes back as it was passed in.
                    oCommand.CommandText = "UPDATE " + m_sTable + " SET " + string.Join(", ", m_oColumns.ConvertAll(sColumn => sColumn + " = @" + sColumn)) + " WHERE " + m_oKey.Name + " = @Key";
                    Parameter(oCommand, "Key", iKey);
                    oCommand.ExecuteNonQuery();
                }

                if (!bNoHistory)
                {
                    // The history row holds the table name and the key, which for an insert is the
                    // newly assigned one.
                    DbCommand oHistory = Command(oConnection, "INSERT INTO History865 (Entity, EntityID, Note) VALUES (@Entity, @EntityID, @Note)");
                    Parameter(oHistory, "Entity", m_sTable);
                    Parameter(oHistory, "EntityID", iKey);
                    Parameter(oHistory, "Note", sNote);
                    oHistory.ExecuteNonQuery();
                }

                // The saved row comes back with what the select joins to it
                Read(oConnection, m_sSelect + " WHERE " + m_sTable + "." + m_oKey.Name + " = " + iKey, oRecord => Fill(oRecord, oEntity));
            }
            return oEntity;
        }

        private static DbConnection Open(NameValueCollection oSettings)
        {
            // Open takes the ADO.NET provider's invariant name from the settings. The caller owns
            // the open connection and disposes it.
            DbConnection oConnection = DbProviderFactories.GetFactory(oSettings["Project865.DbProvider"]).CreateConnection();
            oConnection.ConnectionString = oSettings["Project865.ConnectionString"];
            oConnection.Open();
            return oConnection;
        }

        private static DbCommand Command(DbConnection oConnection, string sText)
        {
            DbCommand oCommand = oConnection.CreateCommand();
            oCommand.CommandText = sText;
            return oCommand;
        }

        private static void Parameter(DbCommand oCommand, string sName, object oValue)
        {
            DbParameter oParameter = oCommand.CreateParameter();
            oParameter.ParameterName = "@" + sName;
            oParameter.Value = oValue ?? DBNull.Value;
            oCommand.Parameters.Add(oParameter);
        }

        /// <summary>
        /// The record handed to the callback is the reader itself, positioned on the current row,
        /// so it is only valid during that call.
        /// </summary>
        private static void Read(DbConnection oConnection, string sText, Action<IDataRecord> oEach)
        {
            using (DbDataReader oReader = Command(oConnection, sText).ExecuteReader())
            {
                while (oReader.Read())
                {
                    oEach(oReader);
                }
            }
        }

        /// <summary>
        /// Columns are matched to properties by name, and NULL columns leave the property
        /// untouched. Values are converted to the property's underlying type with the invariant
        /// culture; for example, an Int64 of 3 becomes an int, and a double 12.5 becomes the
        /// decimal 12.5.
        /// </summary>
        private static void Fill(IDataRecord oRecord, TEntity oEntity)
        {
            for (int i = 0; i < oRecord.FieldCount; i++)
            {
                PropertyInfo oProperty = typeof(TEntity).GetProperty(oRecord.GetName(i));
                if (oProperty != null && !oRecord.IsDBNull(i))
                {
                    Type oType = Nullable.GetUnderlyingType(oProperty.PropertyType) ?? oProperty.PropertyType;
                    oProperty.SetValue(oEntity, Convert.ChangeType(oRecord.GetValue(i), oType, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}

namespace Project865.Service.Client.Generated
{
    /// <summary>
    /// This is the only client whose list type is a named class. It reads and writes table
    /// DRGTypeGroupEstimate865, keyed by TransactionID.
    /// </summary>
    public class CSCDRGTypeGroupEstimate865 : CSCBase865<CSCDRGTypeGroupEstimate865, CEDRGTypeGroupEstimate865, CEDRGTypeGroupEstimate865s>
    {
        public CSCDRGTypeGroupEstimate865() : base("TransactionID", null) { }
    }

    public class CSCState865 : CSCBase865<CSCState865, CEState865, List<CEState865>>
    {
        public CSCState865() : base("StateID", null) { }
    }

    public class CSCCity865 : CSCBase865<CSCCity865, CECity865, List<CECity865>>
    {
        /// <summary>
        /// The LEFT JOIN keeps cities with no matching state, and for them StateIDName is NULL, so
        /// it is left unset. The appended WHERE names City865.CityID, so the qualified key keeps it
        /// from being ambiguous in the join.
        /// </summary>
        public CSCCity865() : base("CityID", "SELECT City865.*, State865.Name AS StateIDName FROM City865 LEFT JOIN State865 ON State865.StateID = City865.StateID") { }
    }

    public class CSCFacility865 : CSCBase865<CSCFacility865, CEFacility865, List<CEFacility865>>
    {
        public CSCFacility865() : base("FacilityID", null) { }
    }

    public class CSCFacilityDRGType865 : CSCBase865<CSCFacilityDRGType865, CEFacilityDRGType865, List<CEFacilityDRGType865>>
    {
        public CSCFacilityDRGType865() : base("FacilityDRGTypeID", null) { }
    }

    public class CSCFacilityDRGTypeEstimate865 : CSCBase865<CSCFacilityDRGTypeEstimate865, CEFacilityDRGTypeEstimate865, List<CEFacilityDRGTypeEstimate865>>
    {
        public CSCFacilityDRGTypeEstimate865() : base("TransactionID", null) { }
    }

    public class CSCFacilityCostGroupEstimate865 : CSCBase865<CSCFacilityCostGroupEstimate865, CEFacilityCostGroupEstimate865, List<CEFacilityCostGroupEstimate865>>
    {
        public CSCFacilityCostGroupEstimate865() : base("TransactionID", null) { }
    }

    public class CSCFacilityGeneralEstimate865 : CSCBase865<CSCFacilityGeneralEstimate865, CEFacilityGeneralEstimate865, List<CEFacilityGeneralEstimate865>>
    {
        public CSCFacilityGeneralEstimate865() : base("TransactionID", null) { }
    }
}
