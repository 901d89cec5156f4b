/*
 * Detail-row status codes; ProcessExtStatus.WAIT_ARRIVE reuses STATUS_PURCHASE (10) for material
 * rows still waiting to arrive.
 */
namespace LorreZo.Model
{
    public static class ProcessExtDetailStatus
    {
        public const int STATUS_PURCHASE = 10; // 处理中
        public const int STATUS_ARRIVED = 20; // 已到货
    }
}
