// 替身（stand-in）：外部库 Com.Saas.commonUtil 的 SqlDb，包源里没有原库，只实现本程序调用的成员。
// 按 appSettings 的 SysRunModel 选用连接串 ConnectString<名> 与数据库类型 DataBaseType<名>；
// 每次都从程序的 .config 文件读取；连接串按原样存放（不加密），只支持 DataBaseType = MySql（MariaDB，经 MySqlConnector）。
using System;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace Com.Saas.commonUtil
{
    public class SqlDb
    {
        private readonly string _connectionString;

        private SqlDb(string connectionString)
        {
            _connectionString = connectionString;
        }

        public static DateTime Now
        {
            get { return DateTime.Now; }
        }

        public static SqlDb Create()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var name = config.AppSettings.Settings["SysRunModel"]?.Value;
            var connection = config.ConnectionStrings.ConnectionStrings["ConnectString" + name];
            var type = config.ConnectionStrings.ConnectionStrings["DataBaseType" + name];
            if (connection == null || type == null)
            {
                throw new ConfigurationErrorsException("缺少连接串 ConnectString" + name + " 或 DataBaseType" + name);
            }
            if (!string.Equals(type.ConnectionString, "MySql", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("不支持的数据库类型：" + type.ConnectionString);
            }
            return new SqlDb(connection.ConnectionString);
        }

        public IDataParameter Parameter(string name, object value)
        {
            return new MySqlParameter(name, value);
        }

        public T ExecuteScalar<T>(string sql, IDataParameter[] parameters)
        {
            return (T)Convert.ChangeType(Run(sql, parameters, command => command.ExecuteScalar()), typeof(T));
        }

        public int ExecuteNonQuery(string sql, IDataParameter[] parameters)
        {
            return Run(sql, parameters, command => command.ExecuteNonQuery());
        }

        public DataTable ExecuteDataTable(string sql, IDataParameter[] parameters)
        {
            return Run(sql, parameters, command =>
            {
                var table = new DataTable();
                using (var reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
                return table;
            });
        }

        private T Run<T>(string sql, IDataParameter[] parameters, Func<MySqlCommand, T> action)
        {
            using (var connection = new MySqlConnection(_connectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                foreach (var parameter in parameters)
                {
                    command.Parameters.Add(parameter);
                }
                return action(command);
            }
        }
    }
}
