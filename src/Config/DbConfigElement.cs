/*
 * Defines a configuration element that describes one database entry by name, provider type, a
 * cmdTimeOut attribute and a connection string. It also defines a collection that the
 * configuration system fills from repeated elements and that callers can search by name or by
 * position. The collection creates new elements through CreateNewElement and keys them by Name.
 */
using System;
using System.Configuration;

namespace Obmetra.FrameWork7.ORM.Config
{
    /// <summary>
    /// 自定义配置节点的集合
    /// </summary>
    public class DbConfigElementCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// 索引方式：配置对象的返回
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        new public DbConfigElement this[string name]
        {
            get
            {
                // Scans the elements in collection order and returns the first whose Name equals
                // the argument, using an ordinal, case-sensitive comparison; returns null when
                // none matches.
                foreach (DbConfigElement element in this)
                {
                    if (element.Name.Equals(name))
                    {
                        return element;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// 根据索引返回对象
        /// </summary>
        public DbConfigElement this[int index]
        {
            // BaseGet throws a ConfigurationErrorsException for an index outside the collection
            // instead of returning null.
            get { return (DbConfigElement)BaseGet(index); }
        }
        /// <summary>
        /// 添加配置对象
        /// </summary>
        /// <param name="roleSettings"></param>
        public void Add(DbConfigElement roleSettings)
        {
            if (roleSettings == null)
                throw new ArgumentNullException("roleSettings");
            BaseAdd(roleSettings);
        }

        /// <summary>
        /// 实现抽象方法：创建新元素
        /// </summary>
        /// <returns></returns>
        protected override ConfigurationElement CreateNewElement()
        {
            return new DbConfigElement();
        }

        /// <summary>
        /// 实现抽象方法：获取元素对象的KEY
        /// </summary>
        /// <param name="element">元素对象</param>
        /// <returns></returns>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // Name is the element key, so the base collection identifies and looks up elements by
            // name.
            return ((DbConfigElement)element).Name;
        }
    }

    /// <summary>
    /// 自定义配置节点
    /// </summary>
    public class DbConfigElement : ConfigurationElement
    {
        public DbConfigElement()
        { }

        /// <summary>
        /// 节点名称
        /// </summary>
        [ConfigurationProperty("name")]
        public String Name
        {
            // Values are kept in the base element's property bag under the attribute name, so the
            // indexer string must match the ConfigurationProperty name exactly.
            get { return (String)this["name"]; }
            set { this["name"] = value; }
        }

        /// <summary>
        /// 数据库提供程序类型，例如：SqlServer
        /// </summary>
        [ConfigurationProperty("type")]
        public String Type
        {
            get { return (string)this["type"]; }
            set { this["type"] = value; }
        }

        /// <summary>
        /// 等待命令执行的时间
        /// </summary>
        [ConfigurationProperty("cmdTimeOut")]
        public String DbKey
        {
            // Reads and writes the cmdTimeOut attribute as a string, with no numeric conversion.
            get { return (String)this["cmdTimeOut"]; }
            set { this["cmdTimeOut"] = value; }
        }

        /// <summary>
        /// 数据库连接串
        /// </summary>
        [ConfigurationProperty("connStr")]
        public string ConnStr
        {
            get { return (string)this["connStr"]; }
            set { this["connStr"] = value; }
        }
    }
}
