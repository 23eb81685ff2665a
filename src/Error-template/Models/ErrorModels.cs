/*
 * Shapes of the JSON domain map: one entry per content node Id, holding the host names and
 * cultures bound to it.
 */
using System.Collections.Generic;

namespace marathon.error
{
    public class UmbracoDomainNode
    {
        public int Id { get; set; }
        public IList<UmbracoDomain> Domains = new List<UmbracoDomain>();

        public UmbracoDomainNode(int _id)
        {
            this.Id = _id;
        }
    }

    public class UmbracoDomain
    {
        public string Host { get; set; }
        public string Culture { get; set; }
    }
}
