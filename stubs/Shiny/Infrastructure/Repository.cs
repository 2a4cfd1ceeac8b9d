// Stand-in for Shiny's repository (Shiny.Infrastructure.IRepository): JSON files under
// <AppDataDirectory>/shiny/<TypeName>/<key>.json, and ShinyCoreServices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace Shiny.Infrastructure
{
    public interface IRepository
    {
        /// <summary>
        /// The entity stored under key, or null.
        /// </summary>
        Task<T> Get<T>(string key);
        Task<IList<T>> GetList<T>(Expression<Func<T, bool>> filter = null);
        Task<bool> Remove<T>(string key);

        /// <summary>
        /// Stores the entity under key, among the entities of its own type.
        /// </summary>
        Task Set(string key, object entity);
    }


    public class ShinyCoreServices
    {
        public ShinyCoreServices(IRepository repository)
        {
            this.Repository = repository;
        }

        public IRepository Repository { get; }
    }


    class FileRepository : IRepository
    {
        readonly object syncLock = new object();


        public Task<T> Get<T>(string key)
        {
            lock (this.syncLock)
            {
                var path = GetPath(typeof(T), key);
                return Task.FromResult(File.Exists(path) ? Read<T>(path) : default);
            }
        }


        public Task<IList<T>> GetList<T>(Expression<Func<T, bool>> filter = null)
        {
            lock (this.syncLock)
            {
                var folder = GetFolder(typeof(T));
                IEnumerable<T> list = Directory.Exists(folder)
                    ? Directory.GetFiles(folder, "*.json").Select(Read<T>).ToList()
                    : new List<T>();

                if (filter != null)
                    list = list.Where(filter.Compile());

                return Task.FromResult<IList<T>>(list.ToList());
            }
        }


        public Task<bool> Remove<T>(string key)
        {
            lock (this.syncLock)
            {
                var path = GetPath(typeof(T), key);
                if (!File.Exists(path))
                    return Task.FromResult(false);

                File.Delete(path);
                return Task.FromResult(true);
            }
        }


        public Task Set(string key, object entity)
        {
            lock (this.syncLock)
            {
                var path = GetPath(entity.GetType(), key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(entity));
                return Task.CompletedTask;
            }
        }


        static T Read<T>(string path) => JsonConvert.DeserializeObject<T>(File.ReadAllText(path));

        static string GetFolder(Type type) => Path.Combine(FileSystem.AppDataDirectory, "shiny", type.Name);

        // Escaping keeps any key a single, file-safe name.
        static string GetPath(Type type, string key) => Path.Combine(GetFolder(type), Uri.EscapeDataString(key) + ".json");
    }
}
