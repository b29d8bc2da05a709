using System;
using System.Data;
using Dapper;

namespace MitaRix.DesktopPos.Data
{
    /// <summary>
    /// Dapper ve SQLite arası otomatik GUID dönüştürücüsü.
    /// .NET'te GUID direkt yazıldığında BLOB olarak yazılır ve okunmaz.
    /// Bunun yerine Text olarak okuyup Guid.Parse ediyoruz.
    /// </summary>
    public class SqliteGuidTypeHandler : SqlMapper.TypeHandler<Guid>
    {
        /// <summary>
        /// Stored as text, so the column holds the same hyphenated form the repository writes and
        /// filters on.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, Guid value)
        {
            parameter.Value = value.ToString();
        }

        public override Guid Parse(object? value)
        {
            if (value is string strValue && Guid.TryParse(strValue, out var guidResult))
            {
                return guidResult;
            }
            
            if (value is byte[] bytes)
            {
                return new Guid(bytes);
            }

            if (value is Guid g)
            {
                return g;
            }

            // Null, DBNull or unparseable text yields Guid.Empty rather than an exception.
            return Guid.Empty;
        }
    }
}
