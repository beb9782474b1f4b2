/*
 * Holds one database provider's SQL templates: format strings for field and parameter names, plus
 * statement fragments for identity, encryption, decryption, key opening and no-lock reads.
 */
namespace Obmetra.FrameWork7.ORM
{
    /// <summary>
    /// 数据库访问提供者命令模板
    /// </summary>
    internal class ComandInfo
    {
        public string FieldFormat { get; set; }

        public string ParaFormat { get; set; }

        public string ParaFormatSP { get; set; }

        /// <summary>
        /// 获取刚插入的行的标识码
        /// </summary>
        public string GetIdentitySql { get; set; }

        public string EncryptSql { get; set; }

        public string DecryptSql { get; set; }

        public string OpenKeySql { get; set; }

        public string NoLockSql { get; set; }
    }
}
