/*
 * Reads and writes a data file through an ADO.NET connection supplied by the caller, filling plain
 * row classes from table columns by name. Device rows are read once and cached, and SubmitChanges
 * writes the editable columns of those cached rows back. Raw and state rows are streamed by a new
 * query each time they are enumerated. The constructor opens the connection if needed and Dispose
 * closes it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace AVORS.OzData
{
    /// <summary>
    /// 一个 .ozr 数据文件（表结构见 OzRawDB.sql），经由连接以普通 ADO.NET 读写。
    /// </summary>
    public class OzRawDBFile : IDisposable
    {
        private readonly DbConnection _connection;

        /// <summary>
        /// 已交出的设备行，SubmitChanges 将它们写回。
        /// </summary>
        private List<OzDevRow> _devs;

        /// <summary>
        /// 打开连接（若尚未打开）。
        /// </summary>
        public OzRawDBFile(DbConnection connection)
        {
            this._connection = connection;
            if (this._connection.State != System.Data.ConnectionState.Open)
                this._connection.Open();
        }

        /// <summary>
        /// 设备行。
        /// </summary>
        public IEnumerable<OzDevRow> Oz_dev
        {
            get
            {
                if (this._devs == null)
                    this._devs = this.Read<OzDevRow>("Oz_dev").ToList();
                return this._devs;
            }
        }

        /// <summary>
        /// 原始数据行，枚举时读取。
        /// </summary>
        public IEnumerable<OzRawRow> Oz_raw
        {
            // Nothing is read until enumeration starts. Each enumeration runs a new query and
            // keeps a reader open on the connection until it finishes or is disposed.
            get { return this.Read<OzRawRow>("Oz_raw"); }
        }

        /// <summary>
        /// 运行状态行，枚举时读取。
        /// </summary>
        public IEnumerable<OzRunningParamRow> Oz_running_param
        {
            get { return this.Read<OzRunningParamRow>("Oz_running_param"); }
        }

        /// <summary>
        /// 将已交出的设备行的名称、反演参数与备注写回文件。
        /// </summary>
        public void SubmitChanges()
        {
            // If Oz_dev was never read there is nothing to save, and no command runs.
            foreach (var dev in this._devs ?? new List<OzDevRow>())
            {
                using (var cmd = this._connection.CreateCommand())
                {
                    // Rows are matched by DevID, which is not itself updated; only name,
                    // parameters and comment are written.
                    cmd.CommandText = "UPDATE Oz_dev SET DevName = @DevName, ComputingParam = @ComputingParam, Comment = @Comment WHERE DevID = @DevID";
                    this.AddParameter(cmd, "@DevName", dev.DevName);
                    this.AddParameter(cmd, "@ComputingParam", dev.ComputingParam);
                    this.AddParameter(cmd, "@Comment", dev.Comment);
                    this.AddParameter(cmd, "@DevID", dev.DevID);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            // Closes the connection without disposing it; the connection object stays with the
            // caller.
            this._connection.Close();
        }

        private void AddParameter(DbCommand cmd, string name, object value)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            // A null value is sent as DBNull, so the column is set to NULL.
            parameter.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(parameter);
        }

        /// <summary>
        /// 读出一个表的全部行，列按名称填入行的同名属性。
        /// </summary>
        private IEnumerable<T> Read<T>(string table) where T : new()
        {
            using (var cmd = this._connection.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM " + table;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new T();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Lookup is by exact, case-sensitive name. A column with no matching
                            // property, or a NULL value, is skipped, and the property keeps its
                            // default.
                            var property = typeof(T).GetProperty(reader.GetName(i));
                            if (property == null || reader.IsDBNull(i))
                                continue;
                            var type = property.PropertyType;
                            object value;
                            // Typed getters cover the property types the rows declare. Any other
                            // type, such as the byte[] channel columns, takes the value from
                            // GetValue, which must then be assignable to the property.
                            if (type == typeof(Guid))
                                value = reader.GetGuid(i);
                            else if (type == typeof(DateTime))
                                value = reader.GetDateTime(i);
                            else if (type == typeof(float))
                                value = reader.GetFloat(i);
                            else if (type == typeof(int))
                                value = reader.GetInt32(i);
                            else if (type == typeof(string))
                                value = reader.GetString(i);
                            else
                                value = reader.GetValue(i);
                            property.SetValue(row, value);
                        }
                        // Rows are yielded one at a time, so the command and reader live until the
                        // caller's enumeration ends.
                        yield return row;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Oz_dev 表的一行：设备与它的默认反演参数（XML）。
    /// </summary>
    public class OzDevRow
    {
        /// <summary>
        /// Property names must match the Oz_dev column names, because Read fills rows by name.
        /// </summary>
        public Guid DevID { get; set; }

        public string DevName { get; set; }

        /// <summary>
        /// Holds the parameters as XML text, stored and written back as a string.
        /// </summary>
        public string ComputingParam { get; set; }

        public string Comment { get; set; }
    }

    /// <summary>
    /// Oz_raw 表的一行，也是设备与云端传送的原始记录：三个通道以小端4字节浮点数的字节保存。
    /// </summary>
    public class OzRawRow
    {
        /// <summary>
        /// Property names, underscores included, mirror the Oz_raw columns because Read maps by
        /// name. Renaming one leaves it at its default without any error.
        /// </summary>
        public DateTime AcquiredAt { get; set; }

        public int Acc_count { get; set; }

        public float Latitude { get; set; }

        public float Longitude { get; set; }

        public float Altitude { get; set; }

        public float Baro { get; set; }

        public byte[] Ch_266 { get; set; }

        public byte[] Ch_289 { get; set; }

        public byte[] Ch_316 { get; set; }

        public float DevHumidity { get; set; }

        public float DevTemperature { get; set; }

        public float Energy_266 { get; set; }

        public float Energy_289 { get; set; }

        public float Energy_316 { get; set; }

        public float Humidity { get; set; }

        public float Temperature { get; set; }

        public float Resolution { get; set; }

        public float Wd { get; set; }

        public float Ws { get; set; }
    }

    /// <summary>
    /// Oz_running_param 表的一行：设备的运行状态。
    /// </summary>
    public class OzRunningParamRow
    {
        /// <summary>
        /// Names mirror the Oz_running_param columns for the name matching in Read.
        /// </summary>
        public DateTime AcquiredAt { get; set; }

        public float Gas_pressure { get; set; }

        public float Laser_energy { get; set; }

        public float Dev_humidity { get; set; }

        public float Dev_temperature { get; set; }

        public float Env_humidity { get; set; }

        public float Env_temperature { get; set; }

        public float Env_baro { get; set; }

        public float Env_wind_direction { get; set; }

        public float Env_wind_speed { get; set; }

        public float Cooler_temperature { get; set; }

        public float Crystal_temperature { get; set; }

        public float Dev_Consumption { get; set; }
    }
}
