/*
 * Entity Framework context for the ServiceTitan zip-code table, connected through the connection
 * string named ServiceTitanConfigEntities.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Web;

namespace RouterServices.DataContext
{
    public class ServiceTitanConfigEntities : DbContext
    {
        public ServiceTitanConfigEntities() : base("name=ServiceTitanConfigEntities")
        {
        }
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing here stops Code First from building a model, so the mapping must come from
            // the connection string's metadata.
            throw new UnintentionalCodeFirstException();
        }
        public virtual DbSet<ServiceTitanZipCode> ServiceTitanZipCodes { get; set; }
    }
}
