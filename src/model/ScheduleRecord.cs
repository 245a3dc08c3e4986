using System.Collections.Generic;
using Newtonsoft.Json;

namespace Com.Welrivex.Ims.model
{
    /// <summary>
    /// IMS 排产明细的一行；JsonProperty 取接口文档字段名，属性顺序即字段弹窗的显示顺序。
    /// </summary>
    public class ScheduleRecord
    {
        [JsonProperty("planLineId")]
        public string PlanLineId { get; set; }

        [JsonProperty("productionOrderId")]
        public string ProductionOrderId { get; set; }

        [JsonProperty("detailVersion")]
        public string DetailVersion { get; set; }

        [JsonProperty("scheduleDate")]
        public string ScheduleDate { get; set; }

        [JsonProperty("workcenterName")]
        public string WorkcenterName { get; set; }

        [JsonProperty("customerName")]
        public string CustomerName { get; set; }

        [JsonProperty("projectName")]
        public string ProjectName { get; set; }

        [JsonProperty("planCode")]
        public string PlanCode { get; set; }

        [JsonProperty("productionOrderCode")]
        public string ProductionOrderCode { get; set; }

        [JsonProperty("projectRequirement")]
        public string ProjectRequirement { get; set; }

        [JsonProperty("planDescription")]
        public string PlanDescription { get; set; }

        [JsonProperty("itemCode")]
        public string ItemCode { get; set; }

        [JsonProperty("itemName")]
        public string ItemName { get; set; }

        [JsonProperty("thickness")]
        public double? Thickness { get; set; }

        [JsonProperty("width1")]
        public double? Width1 { get; set; }

        [JsonProperty("width2")]
        public double? Width2 { get; set; }

        [JsonProperty("length")]
        public double? Length { get; set; }

        [JsonProperty("steelCoilA")]
        public string SteelCoilA { get; set; }

        [JsonProperty("membraneA")]
        public string MembraneA { get; set; }

        [JsonProperty("steelCoilB")]
        public string SteelCoilB { get; set; }

        [JsonProperty("membraneB")]
        public string MembraneB { get; set; }

        [JsonProperty("reinforcementText")]
        public string ReinforcementText { get; set; }

        [JsonProperty("centerReinforcementQty")]
        public int? CenterReinforcementQty { get; set; }

        [JsonProperty("borderReinforcementQty")]
        public int? BorderReinforcementQty { get; set; }

        [JsonProperty("hasMaleGroove")]
        public bool? HasMaleGroove { get; set; }

        [JsonProperty("isRockWool")]
        public bool? IsRockWool { get; set; }

        [JsonProperty("rockWoolDensity")]
        public double? RockWoolDensity { get; set; }

        [JsonProperty("pipeCount")]
        public int? PipeCount { get; set; }

        [JsonProperty("bottomGlassMagnesium")]
        public string BottomGlassMagnesium { get; set; }

        [JsonProperty("topGlassMagnesium")]
        public string TopGlassMagnesium { get; set; }

        [JsonProperty("noGlassMagnesium")]
        public bool? NoGlassMagnesium { get; set; }

        [JsonProperty("remainingQty")]
        public int? RemainingQty { get; set; }

        [JsonProperty("updatedAt")]
        public string UpdatedAt { get; set; }

        // 生产单 + 料单明细，与由它生成的任务的 ImsTaskRepo.Key 相同。
        public string Key
        {
            get { return ImsTaskRepo.Key(ProductionOrderId, PlanLineId); }
        }

        // IMS 未提供（为 null）的生产必需字段的中文名。
        public List<string> MissingProductionFields
        {
            get
            {
                var missing = new List<string>();
                if (!Length.HasValue)
                {
                    missing.Add("长度");
                }
                if (!Thickness.HasValue)
                {
                    missing.Add("厚度");
                }
                if (!Width1.HasValue && !Width2.HasValue)
                {
                    missing.Add("宽度");
                }
                if (!CenterReinforcementQty.HasValue)
                {
                    missing.Add("居中补强支数");
                }
                if (!BorderReinforcementQty.HasValue)
                {
                    missing.Add("边框补强支数");
                }
                if (!HasMaleGroove.HasValue)
                {
                    missing.Add("是否有公槽");
                }
                if (!RockWoolDensity.HasValue)
                {
                    missing.Add("岩棉容重");
                }
                // 明确无玻镁时不要求底/面玻镁。
                if (NoGlassMagnesium != true)
                {
                    if (string.IsNullOrEmpty(BottomGlassMagnesium))
                    {
                        missing.Add("底玻镁");
                    }
                    if (string.IsNullOrEmpty(TopGlassMagnesium))
                    {
                        missing.Add("面玻镁");
                    }
                }
                return missing;
            }
        }
    }
}
