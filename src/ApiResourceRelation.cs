/*
 * One link row tying an API response key to a resource key.
 */
namespace DrareLio
{
    public class ApiResourceRelation
    {
        public string Id { get; set; }

        public string ApiUrlMd5 { get; set; }

        public string ResourcesUrlMd5 { get; set; }
    }
}
