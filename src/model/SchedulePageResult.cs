using System.Collections.Generic;
using Newtonsoft.Json;

namespace Com.Welrivex.Ims.model
{
    // 排产明细一页：快照信息 + 本页明细。
    public class SchedulePageResult
    {
        [JsonProperty("snapshotId")]
        public string SnapshotId { get; set; }

        [JsonProperty("snapshotTime")]
        public string SnapshotTime { get; set; }

        [JsonProperty("expiresAt")]
        public string ExpiresAt { get; set; }

        [JsonProperty("beginDate")]
        public string BeginDate { get; set; }

        [JsonProperty("endDate")]
        public string EndDate { get; set; }

        [JsonProperty("pageNo")]
        public int PageNo { get; set; }

        [JsonProperty("nextPageNo")]
        public int? NextPageNo { get; set; }

        [JsonProperty("pageSize")]
        public int PageSize { get; set; }

        [JsonProperty("hasNext")]
        public bool HasNext { get; set; }

        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("records")]
        public List<ScheduleRecord> Records { get; set; }

        public List<ScheduleRecord> RecordsOrEmpty
        {
            get { return Records ?? new List<ScheduleRecord>(); }
        }
    }
}
