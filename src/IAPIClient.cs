using System.Threading.Tasks;

namespace GalriVik
{
    public interface IAPIClient
    {
        Task<ApiResult> Call(object request);

        string URL { get; }
    }
}
