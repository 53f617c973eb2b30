/*
 * Generic data access over an Entity Framework Core context. RepositoryBase<T> builds queries on
 * the context's set for T. Create, Update and Delete only stage changes, which are written when
 * the shared context is next saved. Both GetFirstOrDefault overloads run GetMany and take its
 * first row, so all queries share one pipeline: optional no-tracking, then include, then filter,
 * then order. SimulationCaseRepository adds a save of a whole case graph and is the one place in
 * this file that calls SaveChanges.
 */
using BelneLia.SimulationService.Entities;
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace BelneLia.SimulationService.Repository
{
    public interface IRepositoryBase<T> where T : class
    {
        T GetByKey(object key);
        T GetById(int id);
        T GetFirstOrDefault(Expression<Func<T, bool>> predicate = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBy = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> include = null,
            bool disableTracking = false);
        T GetFirstOrDefault(Expression<Func<T, bool>> predicate,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBy,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeProperties);
        IQueryable<T> GetMany(Expression<Func<T, bool>> predicate = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBy = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> include = null,
            bool disableTracking = false);
        IQueryable<T> FindByCondition(Expression<Func<T, bool>> expression);
        void Create(T entity);
        void Update(T entity);
        void Delete(T entity);
    }

    /// <summary>
    /// Queries and changes of one entity type on a shared context. Queries are tracked unless a
    /// caller disables tracking.
    /// </summary>
    public class RepositoryBase<T> : IRepositoryBase<T> where T : class
    {
        protected RepositoryContext RepositoryContext { get; }

        public RepositoryBase(RepositoryContext repositoryContext)
        {
            RepositoryContext = repositoryContext;
        }

        /// <summary>
        /// Find looks among already tracked entities first and queries the database only on a miss.
        /// A key of the wrong type makes Find throw, so GetById fits only entities with int keys.
        /// </summary>
        public T GetByKey(object key) => RepositoryContext.Set<T>().Find(key);

        public T GetById(int id) => RepositoryContext.Set<T>().Find(id);

        public T GetFirstOrDefault(Expression<Func<T, bool>> predicate = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBy = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> include = null,
            bool disableTracking = false)
        {
            return GetMany(predicate, orderBy, include, disableTracking).FirstOrDefault();
        }

        public T GetFirstOrDefault(Expression<Func<T, bool>> predicate,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBy,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> includeProperties)
        {
            // Calls with exactly three arguments bind here rather than to the overload with
            // optional parameters, and give the same result: tracking stays on.
            return GetFirstOrDefault(predicate, orderBy, includeProperties, false);
        }

        public IQueryable<T> GetMany(Expression<Func<T, bool>> predicate = null,
            Func<IQueryable<T>, IOrderedQueryable<T>> orderBy = null,
            Func<IQueryable<T>, IIncludableQueryable<T, object>> include = null,
            bool disableTracking = false)
        {
            // Include runs before the filter, and orderBy runs last because it must return an
            // IOrderedQueryable. Nothing executes until the caller enumerates. Example: GetMany(c
            // => c.Id == id, include: q => q.Include(x => x.Objects), disableTracking: true)
            // builds Set.AsNoTracking().Include(...).Where(...).
            IQueryable<T> query = RepositoryContext.Set<T>();
            if (disableTracking)
                query = query.AsNoTracking();
            if (include != null)
                query = include(query);
            if (predicate != null)
                query = query.Where(predicate);
            return orderBy != null ? orderBy(query) : query;
        }

        public IQueryable<T> FindByCondition(Expression<Func<T, bool>> expression)
        {
            IQueryable<T> query = RepositoryContext.Set<T>();
            // Unlike GetMany, this query is always tracked and a null expression is not skipped;
            // Queryable.Where throws ArgumentNullException on null.
            return query.Where(expression);
        }

        public void Create(T entity) => RepositoryContext.Set<T>().Add(entity);

        /// <summary>
        /// Update attaches the entity graph and marks entities whose keys are set as Modified, so
        /// all their columns are written on the next save.
        /// </summary>
        public void Update(T entity) => RepositoryContext.Set<T>().Update(entity);

        public void Delete(T entity) => RepositoryContext.Set<T>().Remove(entity);
    }

    public class SimulationCaseRepository : RepositoryBase<Entities.SimulationCase>
    {
        public SimulationCaseRepository(RepositoryContext repositoryContext) : base(repositoryContext)
        {
        }

        /// <summary>
        /// Saves the case with its objects and their variable definitions.
        /// </summary>
        public bool SaveSimulationObjects(Entities.SimulationCase simulationCase)
        {
            // Add tracks the whole graph reachable from the case, so its objects and their
            // variable definitions are inserted with it. SaveChanges also writes anything else
            // pending on the shared context. The result is false only when nothing at all was
            // written.
            RepositoryContext.Add(simulationCase);
            return RepositoryContext.SaveChanges() > 0;
        }
    }
}
