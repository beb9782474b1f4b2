/*
 * Stand-in for the maker's framework assembly Obmetra.FrameWork7.Services, which is not served:
 * the default configer, which keeps in memory the settings that the application puts into it,
 * and the context base class.
 */
using System.Collections.Concurrent;
using Obmetra.FrameWork7.Services.Config;

namespace Obmetra.FrameWork7.Services
{
    /// <summary>
    /// 服务工厂
    /// </summary>
    public static class ServiceFactory
    {
        private static readonly IConfiger mConfiger = new MemoryConfiger();

        /// <summary>
        /// 获取默认的配置器
        /// </summary>
        public static IConfiger GetDefaultConfiger()
        {
            return mConfiger;
        }

        private class MemoryConfiger : IConfiger
        {
            private readonly ConcurrentDictionary<string, object> mSettings = new ConcurrentDictionary<string, object>();

            public T Get<T>(string key)
            {
                object value;
                return mSettings.TryGetValue(key, out value) ? (T)value : default(T);
            }

            public void Set(string key, object value)
            {
                mSettings[key] = value;
            }
        }
    }
}

namespace Obmetra.FrameWork7.Services.Config
{
    /// <summary>
    /// 配置器
    /// </summary>
    public interface IConfiger
    {
        T Get<T>(string key);

        void Set(string key, object value);
    }
}

namespace Obmetra.FrameWork7.Services.Context
{
    /// <summary>
    /// 上下文基类
    /// </summary>
    public class Context
    {
        public Context(object host)
        {
            Host = host;
        }

        /// <summary>
        /// 宿主
        /// </summary>
        public object Host { get; private set; }
    }
}
