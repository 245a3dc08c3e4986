namespace Com.Welrivex.Ims.model
{
    // IMS 接口调用结果：成败、数据、服务端代码与信息，以及响应原文。
    public class ImsResult<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }
        public string RawContent { get; set; }

        public override string ToString()
        {
            return (Success ? "成功" : "失败") + (string.IsNullOrEmpty(ErrorCode) ? string.Empty : "（" + ErrorCode + "）") + "：" + Message;
        }
    }
}
