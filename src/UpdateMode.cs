/*
 * The two kinds of update server that UpdateForm serves: a T2 connection or plain HTTP.
 */
namespace TORREBEX.Update
{
    /// <summary>
    /// 更新方式
    /// </summary>
    internal enum UpdateMode
    {
        T2,
        Web,
    }
}
