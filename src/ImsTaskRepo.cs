using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Com.Saas.commonUtil;
using Com.Welrivex.Ims.model;

namespace Com.Welrivex.Ims
{
    /// <summary>
    /// 生产任务表 imstask 的读写（表结构见 imstask.sql）。列名与 ImsTaskEntity 的属性名一致。
    /// </summary>
    public class ImsTaskRepo
    {
        private static readonly System.Reflection.PropertyInfo[] Columns = typeof(ImsTaskEntity).GetProperties();

        // 同一 生产单+料单明细 只对应一条任务。
        public static string Key(ImsTaskEntity task)
        {
            return Key(task.ProductionOrderId, task.PlanLineId);
        }

        public static string Key(string productionOrderId, string planLineId)
        {
            return (productionOrderId ?? string.Empty) + "/" + (planLineId ?? string.Empty);
        }

        public List<ImsTaskEntity> GetAll()
        {
            var table = SqlDb.Create().ExecuteDataTable("select * from imstask order by ScheduleDate, ProductionOrderId, PlanLineId", Array.Empty<IDataParameter>());
            var tasks = new List<ImsTaskEntity>();
            foreach (DataRow row in table.Rows)
            {
                var task = new ImsTaskEntity();
                foreach (var column in Columns)
                {
                    if (row[column.Name] != DBNull.Value)
                    {
                        column.SetValue(task, Convert.ChangeType(row[column.Name], column.PropertyType));
                    }
                }
                tasks.Add(task);
            }
            return tasks;
        }

        public HashSet<string> GetKeys()
        {
            var table = SqlDb.Create().ExecuteDataTable("select ProductionOrderId, PlanLineId from imstask", Array.Empty<IDataParameter>());
            return new HashSet<string>(table.Rows.Cast<DataRow>().Select(row => Key((string)row[0], (string)row[1])), StringComparer.Ordinal);
        }

        // 逐条插入，已存在的键跳过；返回实际插入的条数。
        public int AddRange(List<ImsTaskEntity> tasks)
        {
            var db = SqlDb.Create();
            var sql = "insert ignore into imstask (" + string.Join(", ", Columns.Select(c => c.Name))
                + ") values (" + string.Join(", ", Columns.Select(c => "@" + c.Name)) + ")";
            var inserted = 0;
            foreach (var task in tasks)
            {
                inserted += db.ExecuteNonQuery(sql, Columns.Select(c => db.Parameter("@" + c.Name, c.GetValue(task))).ToArray());
            }
            return inserted;
        }

        public void UpdateSubmit(long id, int submitState, int submitFailState, string submitTime, string message, string failTime)
        {
            var db = SqlDb.Create();
            db.ExecuteNonQuery("update imstask set SubmitState = @state, SubmitFailState = @failState, SubmitTime = @time, SubmitMessage = @message, SubmitFailTime = @failTime, UpdateTime = @now where Id = @id", new[]
            {
                db.Parameter("@state", submitState), db.Parameter("@failState", submitFailState), db.Parameter("@time", submitTime),
                db.Parameter("@message", message), db.Parameter("@failTime", failTime), db.Parameter("@now", SqlDb.Now), db.Parameter("@id", id)
            });
        }

        // 已回传或已不存在的任务返回 false。
        public bool UpdateCompletedQty(long id, int qty)
        {
            var db = SqlDb.Create();
            return db.ExecuteNonQuery("update imstask set CompletedQty = @qty, UpdateTime = @now where Id = @id and SubmitState = 0", new[]
            {
                db.Parameter("@qty", qty), db.Parameter("@now", SqlDb.Now), db.Parameter("@id", id)
            }) > 0;
        }

        public bool Delete(long id)
        {
            var db = SqlDb.Create();
            return db.ExecuteNonQuery("delete from imstask where Id = @id", new[] { db.Parameter("@id", id) }) > 0;
        }

        // 删除回传成功后超过 days 天的任务，返回删除条数。
        public int DeleteSubmittedBefore(int days)
        {
            var db = SqlDb.Create();
            return db.ExecuteNonQuery("delete from imstask where SubmitState = 1 and UpdateTime < @before", new[]
            {
                db.Parameter("@before", SqlDb.Now.AddDays(-days))
            });
        }
    }
}
