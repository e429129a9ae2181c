// Stand-in for the EM2S platform's hierarchies, model metadata and date helpers, read from the host's settings
// (Em2s:Hierarchies:<name> and Em2s:EntityTypes).
using Microsoft.Extensions.Configuration;
using FendaVia.Em2s.Hierarchies;
using Lordetro.Em2s.Application.Hierarchy;
using Lordetro.Em2s.Application.Web.API.Abstractions.Hierarchy;

namespace Lordetro.Em2s.Application.Hierarchy
{
    public readonly record struct HierarchyName(string Value)
    {
        public static explicit operator string(HierarchyName name) => name.Value;
    }

    public static class DefaultHierarchyDefinitions
    {
        public static readonly HierarchyName NavigationHierarchy = new("Navigation");

        public static readonly HierarchyName WorkspaceHierarchy = new("Workspace");
    }
}

namespace Lordetro.Em2s.Application.Web.API.Abstractions.Hierarchy
{
    public class HierarchyNotFoundException(string name) : Exception($"Hierarchy {name} not found");
}

namespace FendaVia.Em2s.Hierarchies
{
    public record HierarchyNode(Guid Id, string Name, Guid? ParentId = null, string? EntityType = null);

    public record HierarchyNodeResult(HierarchyNode Node);

    public record HierarchyDefinition(HierarchyName Name, IReadOnlyDictionary<Guid, HierarchyNode> Nodes);

    public interface IHierarchyService
    {
        HierarchyDefinition GetDefinition(HierarchyName name);

        IEnumerable<HierarchyDefinition> GetDefinitions();

        HierarchyNodeResult GetNode(HierarchyDefinition definition, Guid id);

        string ConstructPathFromHierarchy(HierarchyName name, Guid id);

        IReadOnlyList<HierarchyNode> GetChildren(HierarchyDefinition definition, Guid id);

        // The node itself and every node below it.
        IReadOnlyList<HierarchyNode> GetSubtree(HierarchyDefinition definition, Guid id);

        // The node itself, then its parent, up to the root.
        IReadOnlyList<HierarchyNode> GetAncestry(HierarchyDefinition definition, Guid id);
    }

    public class HierarchyService(IConfiguration configuration) : IHierarchyService
    {
        public IEnumerable<HierarchyDefinition> GetDefinitions() =>
            configuration.GetSection("Em2s:Hierarchies").GetChildren().Select(s => GetDefinition(new HierarchyName(s.Key)));

        public HierarchyDefinition GetDefinition(HierarchyName name)
        {
            var section = configuration.GetSection($"Em2s:Hierarchies:{name.Value}");
            if (!section.Exists())
            {
                throw new HierarchyNotFoundException(name.Value);
            }

            return new HierarchyDefinition(name, section.Get<List<HierarchyNode>>()!.ToDictionary(n => n.Id));
        }

        public HierarchyNodeResult GetNode(HierarchyDefinition definition, Guid id) =>
            new(definition.Nodes.TryGetValue(id, out var node) ? node : throw new KeyNotFoundException($"Node {id} is not in hierarchy {definition.Name.Value}"));

        public string ConstructPathFromHierarchy(HierarchyName name, Guid id)
        {
            var definition = GetDefinition(name);
            return string.Join("/", GetAncestry(definition, id).Reverse().Select(n => n.Name));
        }

        public IReadOnlyList<HierarchyNode> GetChildren(HierarchyDefinition definition, Guid id) =>
            definition.Nodes.Values.Where(n => n.ParentId == id).ToList();

        public IReadOnlyList<HierarchyNode> GetSubtree(HierarchyDefinition definition, Guid id)
        {
            var result = definition.Nodes.TryGetValue(id, out var node) ? new List<HierarchyNode> { node } : [];
            for (var i = 0; i < result.Count; i++)
            {
                result.AddRange(GetChildren(definition, result[i].Id));
            }

            return result;
        }

        public IReadOnlyList<HierarchyNode> GetAncestry(HierarchyDefinition definition, Guid id)
        {
            var result = new List<HierarchyNode>();
            for (Guid? current = id; current is { } key && definition.Nodes.TryGetValue(key, out var node); current = node.ParentId)
            {
                result.Add(node);
            }

            return result;
        }
    }
}

namespace FendaVia.Em2s.Metadata
{
    public record TypeMetadata(string Code, string DisplayName);

    public interface IModelMetadata
    {
        TypeMetadata? GetTypeMetadata(string code);
    }

    public class ModelMetadata(IConfiguration configuration) : IModelMetadata
    {
        public TypeMetadata? GetTypeMetadata(string code) =>
            configuration[$"Em2s:EntityTypes:{code}"] is { } displayName ? new TypeMetadata(code, displayName) : null;
    }
}

namespace FendaVia.Em2s
{
    public static class DateTimeHelper
    {
        public static DateTime RoundToSeconds(DateTime value) => new(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
    }
}
