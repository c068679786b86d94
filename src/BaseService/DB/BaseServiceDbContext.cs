/*
 * EF Core context with one set, Categories, which maps BaseCategoryEntity rows.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.BaseService.Entities;

namespace GALREVAN.BaseService.DB;

public class BaseServiceDbContext : DbContext
{
    public BaseServiceDbContext(DbContextOptions<BaseServiceDbContext> options) : base(options)
    {
    }

    public DbSet<BaseCategoryEntity> Categories { get; set; }
}
