using System;
using System.Threading.Tasks;

namespace TotalAndDroid.FileSystem
{
    /// <summary>
    /// Classe que constrói objetos que tratam de questões relacionadas com 
    /// a verificação de novas versões e a sua respetiva instalação
    /// </summary>
    public interface IVersionService
    {
        /// <summary>
        /// The only asynchronous member; every other member here returns synchronously.
        /// </summary>
        Task CheckForNewVersionAsync ();
        bool ExistNewVersion { get; }
        Version NewVersion { get; }
        void DownloadNewVersion ();
        string NewVersionDescriptions { get; }
    }
}
