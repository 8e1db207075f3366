using System.Data.Common;
using System.Data.Entity;

namespace Melvitia.MelvitiaDatabase
{
    /// <summary>
    /// Entity Framework context of the Melvitia database.
    /// </summary>
    public class CdbContext : DbContext
    {
        public CdbContext(DbConnection connection, bool contextOwnsConnection)
            : base(connection, contextOwnsConnection)
        {
        }
    }
}
