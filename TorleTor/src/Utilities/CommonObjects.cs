/*
 * Two process-wide object instances, created when the class is first used and replaceable through
 * their setters.
 */
namespace TorleTor.Utilities
{
    public static class CommonObjects
    {
        public static object EsEye_IsEmptyLock { get; set; } = new object();
        public static object EsEye_HasNextRecord { get; set; } = new object();
    }
}
