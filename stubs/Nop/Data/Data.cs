// Stand-in for nopCommerce's Nop.Data: repositories over linq2db and an SQLite file, table names
// from INameCompatibility, and FluentMigrator migrations (NopMigration, Create.TableFor<T>).
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data
{
    public interface IRepository<T> where T : BaseEntity
    {
        IQueryable<T> Table { get; }
        Task<T> GetByIdAsync(int? id);
        Task<IList<T>> GetAllAsync(Func<IQueryable<T>, IQueryable<T>> func = null);
        Task<IPagedList<T>> GetAllPagedAsync(Func<IQueryable<T>, IQueryable<T>> func, int pageIndex, int pageSize);
        Task InsertAsync(T entity);
        Task UpdateAsync(T entity);
        Task DeleteAsync(T entity);
        Task<int> DeleteAsync(Expression<Func<T, bool>> predicate);
    }

    /// <summary>
    /// Where the database is
    /// </summary>
    public class NopDataSettings
    {
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// The connection of one scope, with the mapping of every entity of the loaded assemblies
    /// </summary>
    public class NopDataConnection(NopDataSettings settings)
        : DataConnection(new DataOptions().UseSQLite(settings.ConnectionString).UseMappingSchema(NopMappingSchema.Value))
    {
        private static readonly Lazy<MappingSchema> NopMappingSchema = new(() =>
        {
            var schema = new MappingSchema();
            var builder = new FluentMappingBuilder(schema);
            var map = typeof(NopDataConnection).GetMethod(nameof(Map), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var type in NameCompatibilityManager.EntityTypes())
                map.MakeGenericMethod(type).Invoke(null, [builder]);
            builder.Build();
            return schema;
        });

        private static void Map<T>(FluentMappingBuilder builder) where T : BaseEntity =>
            builder.Entity<T>().HasTableName(NameCompatibilityManager.GetTableName(typeof(T)))
                .Property(entity => entity.Id).IsPrimaryKey().IsIdentity();
    }

    /// <summary>
    /// Unlike nopCommerce's repository, this one reads through no cache, has no null checks on
    /// entities, and publishes no inserted, updated or deleted events.
    /// </summary>
    public class EntityRepository<T>(NopDataConnection db) : IRepository<T> where T : BaseEntity
    {
        public IQueryable<T> Table => db.GetTable<T>();

        /// <summary>
        /// Ids of 0 or below give null without a query. nopCommerce returns null only for a null or
        /// 0 id.
        /// </summary>
        public async Task<T> GetByIdAsync(int? id) => id is > 0 ? await Table.FirstOrDefaultAsync(entity => entity.Id == id) : null;

        public async Task<IList<T>> GetAllAsync(Func<IQueryable<T>, IQueryable<T>> func = null) =>
            await (func?.Invoke(Table) ?? Table).ToListAsync();

        /// <summary>
        /// func is called without a null check, so a null func throws, where nopCommerce runs the
        /// query unfiltered. A pageSize of 0 gives an empty page here, where nopCommerce raises the
        /// page size to at least 1.
        /// </summary>
        public async Task<IPagedList<T>> GetAllPagedAsync(Func<IQueryable<T>, IQueryable<T>> func, int pageIndex, int pageSize)
        {
            var query = func(Table);
            var count = await query.CountAsync();
            return new PagedList<T>(await query.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync(), pageIndex, pageSize, count);
        }

        public async Task InsertAsync(T entity) => entity.Id = await db.InsertWithInt32IdentityAsync(entity);

        public Task UpdateAsync(T entity) => db.UpdateAsync(entity);

        public Task DeleteAsync(T entity) => db.DeleteAsync(entity);

        public Task<int> DeleteAsync(Expression<Func<T, bool>> predicate) => Table.Where(predicate).DeleteAsync();
    }

    /// <summary>
    /// Runs the migrations of an assembly
    /// </summary>
    public static class NopMigrator
    {
        public static void MigrateUp(string connectionString, Assembly assembly) => Run(connectionString, assembly, runner => runner.MigrateUp());

        public static void MigrateDown(string connectionString, Assembly assembly) => Run(connectionString, assembly, runner => runner.MigrateDown(0));

        private static void Run(string connectionString, Assembly assembly, Action<IMigrationRunner> action)
        {
            using var services = new ServiceCollection().AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString).ScanIn(assembly).For.Migrations())
                .BuildServiceProvider();
            action(services.GetRequiredService<IMigrationRunner>());
        }
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>
    /// Table names from the INameCompatibility classes of the loaded assemblies, else the type name
    /// </summary>
    public static class NameCompatibilityManager
    {
        private static IEnumerable<Type> LoadedTypes() => AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic && assembly.GetReferencedAssemblies().Any(name => name.Name == "Nop") || assembly == typeof(BaseEntity).Assembly)
            .SelectMany(assembly => assembly.GetTypes());

        public static IEnumerable<Type> EntityTypes() =>
            LoadedTypes().Where(type => type.IsSubclassOf(typeof(BaseEntity)) && !type.IsAbstract);

        public static string GetTableName(Type type) => LoadedTypes()
            .Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && !t.IsInterface)
            .Select(t => ((INameCompatibility)Activator.CreateInstance(t)).TableNames.GetValueOrDefault(type))
            .FirstOrDefault(name => name != null) ?? type.Name;
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>
    /// A migration whose version is its date ("yyyy/MM/dd HH:mm:ss:fffffff")
    /// </summary>
    public class NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
        : MigrationAttribute(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", System.Globalization.CultureInfo.InvariantCulture).Ticks, description)
    {
        public MigrationProcessType TargetMigrationProcess { get; } = targetMigrationProcess;
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the table of an entity: Id as the identity key, then a column for each public settable property of a simple type
        /// </summary>
        public static void TableFor<T>(this ICreateExpressionRoot create) where T : BaseEntity
        {
            // No entity builder class is looked up, so every column comes from the property type
            // alone. nopCommerce first lets the entity's builder define columns such as lengths
            // and foreign keys.
            ICreateTableColumnOptionOrWithColumnSyntax table = create.Table(NameCompatibilityManager.GetTableName(typeof(T)))
                .WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite && p.Name != nameof(BaseEntity.Id) && p.GetCustomAttribute<NotColumnAttribute>() == null))
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                Func<ICreateTableColumnAsTypeSyntax, ICreateTableColumnOptionOrWithColumnSyntax> asType =
                    type.IsEnum || type == typeof(int) ? column => column.AsInt32()
                    : type == typeof(long) ? column => column.AsInt64()
                    : type == typeof(bool) ? column => column.AsBoolean()
                    : type == typeof(decimal) ? column => column.AsDecimal(18, 4)
                    : type == typeof(DateTime) ? column => column.AsDateTime2()
                    : type == typeof(Guid) ? column => column.AsGuid()
                    : type == typeof(string) ? column => column.AsString(int.MaxValue)
                    : null;
                if (asType == null)
                    continue;
                var typed = asType(table.WithColumn(property.Name));
                table = property.PropertyType == type && type != typeof(string) ? typed.NotNullable() : typed.Nullable();
            }
        }
    }
}
