using System;

namespace Com.Welrivex.Ims.model
{
    /// <summary>
    /// imstask 表的一行（属性名即列名）：一条排产明细对应一条生产任务。
    /// 生产系统读取任务并回写 CompletedQty / CompletedTime。
    /// </summary>
    public class ImsTaskEntity
    {
        public long Id { get; set; }
        public string ProductionOrderId { get; set; }
        public string PlanLineId { get; set; }
        public string DetailVersion { get; set; }
        public string ScheduleDate { get; set; }
        public string CustomerName { get; set; }
        public string ProjectName { get; set; }
        public string ProjectRequirement { get; set; }
        public string PlanCode { get; set; }
        public string ProductionOrderCode { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public double Thickness { get; set; }
        public double Width1 { get; set; }
        public double Width2 { get; set; }
        public double Length { get; set; }
        public string SteelCoilA { get; set; }
        public string MembraneA { get; set; }
        public string SteelCoilB { get; set; }
        public string MembraneB { get; set; }
        public int CenterReinforcementQty { get; set; }
        public int BorderReinforcementQty { get; set; }
        public double RockWoolDensity { get; set; }
        public int PipeCount { get; set; }
        public int HasMaleGroove { get; set; }
        public int IsRockWool { get; set; }
        public string BottomGlassMagnesium { get; set; }
        public string TopGlassMagnesium { get; set; }
        public int NoGlassMagnesium { get; set; }
        public int PlanQty { get; set; }
        public int CompletedQty { get; set; }
        public string CompletedTime { get; set; }
        public int SubmitState { get; set; }
        public int SubmitFailState { get; set; }
        public string SubmitTime { get; set; }
        public string SubmitMessage { get; set; }
        public string SubmitFailTime { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
