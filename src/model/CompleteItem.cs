using System.Collections.Generic;
using Newtonsoft.Json;

namespace Com.Welrivex.Ims.model
{
    // 生产完成回传的一条明细。
    public class CompleteItem
    {
        [JsonProperty("productionOrderId")]
        public string ProductionOrderId { get; set; }

        [JsonProperty("planLineId")]
        public string PlanLineId { get; set; }

        [JsonProperty("detailVersion")]
        public string DetailVersion { get; set; }

        [JsonProperty("completedQty")]
        public int CompletedQty { get; set; }

        [JsonProperty("completedTime")]
        public string CompletedTime { get; set; }

        [JsonProperty("remark")]
        public string Remark { get; set; }
    }

    // 生产完成回传的结果：失败条数 + 每条明细的结果。
    public class CompleteResult
    {
        [JsonProperty("failedCount")]
        public int FailedCount { get; set; }

        [JsonProperty("items")]
        public List<CompleteItemResult> Items { get; set; }

        public List<CompleteItemResult> ItemsOrEmpty
        {
            get { return Items ?? new List<CompleteItemResult>(); }
        }
    }

    public class CompleteItemResult
    {
        [JsonProperty("success")]
        public bool IsSuccess { get; set; }

        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
