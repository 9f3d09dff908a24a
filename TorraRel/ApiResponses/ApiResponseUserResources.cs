/*
 * Wraps the list of lessons returned for one course.
 */
using System.Collections.Generic;

namespace TorraRel.ApiResponses
{
    public class ApiResponseUserResources
    {
        public List<UserResource> resources { get; set; }
    }
}
