/*
 * Exposes the dbConfig collection of a configuration section, which DbProvider.Init reads under
 * the section name obmetraOrm.
 */
using System.Configuration;

namespace Obmetra.FrameWork7.ORM.Config
{
   public  class ConfigSetting:ConfigurationSection
    {
       [ConfigurationProperty("dbConfig",DefaultValue=null)]
       public  DbConfigElementCollection DbConfigs
       {
           get {
               return  (DbConfigElementCollection)this["dbConfig"];
           
           }
       }

    }
}
