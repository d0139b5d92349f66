/*
 * Typed data-access class for InsertPlayEntity; it adds nothing beyond DataAccessBase's inherited
 * operations.
 */
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Core.Program.Models.Entity;

namespace Brireria.Core.Program.DbAccess.DataAccess
{
    public class InsertPlayAccess : DataAccessBase<InsertPlayEntity>
    {
        public InsertPlayAccess()
        {
        }
    }
}
