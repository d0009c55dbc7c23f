/*
 * Writes a small project under ~/RideProjects for each test and checks how SemanticModelManager
 * parses it. Each project has a random name, so each test gets its own folder and model. The Small
 * files include a call to a method OrderAccessor does not define, a view call to Refund that
 * neither the api file nor the C# manager has, a private helper on the manager, and a store. Extra
 * files passed to NewProject are written after Small.
 */
using System.Net;
using Contracts.Dto;
using Services.Contracts.Dto.Architecture;

namespace App.Local.Tests;

/// <summary>
/// The parsing rules the semantic model rests on, on a small project written for each test under ~/RideProjects.
/// </summary>
[Collection("App")]
public class SemanticModelRuleTests(AppFixture app)
{
    private string NewProject(params (string Path, string Text)[] files)
    {
        // Eight hex characters of a new Guid, as in Rules3f9a0c1b.
        var name = "Rules" + Guid.NewGuid().ToString("N")[..8];
        // Extra files come after Small, so one at the same path overwrites the Small version.
        foreach (var (path, text) in Small.Concat(files))
        {
            var full = Path.Combine(app.Home, "RideProjects", name, path);
            // Parent folders such as Services/App.Api/Managers are created first, since
            // WriteAllText does not create them.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return name;
    }

    /// <summary>
    /// Database classes sit under Contracts.Domain/Database and logic classes under
    /// Contracts.Domain/Logic; the graph test tells them apart as DatabaseEntity and LogicEntity
    /// nodes.
    /// </summary>
    private static readonly (string, string)[] Small =
    [
        ("Services/Contracts.Domain/Database/Order.cs", "public class Order { public List<OrderLine> Lines { get; set; } public Money Total { get; set; } }"),
        ("Services/Contracts.Domain/Database/OrderLine.cs", "public class OrderLine { public int Count { get; set; } }"),
        ("Services/Contracts.Domain/Logic/Money.cs", "public class Money { public decimal Amount { get; set; } }"),
        ("Services/App.Api/Managers/OrderManager.cs", """
            /// <summary>Places orders.</summary>
            public class OrderManager
            {
                private readonly PricingEngine _pricing;
                public OrderManager(PricingEngine pricing) { _pricing = pricing; }
                public async Task<Money> PlaceOrder(Order order) { Check(order); return _pricing.Price(order); }
                private void Check(Order order) { }
            }
            """),
        ("Services/App.Api/Engines/PricingEngine.cs", """
            public class PricingEngine
            {
                private readonly OrderAccessor _orders;
                public PricingEngine(OrderAccessor orders) { _orders = orders; }
                public Money Price(Order order) { _orders.Save(order); _orders.Forget(order); return new Money(); }
            }
            """),
        ("Services/App.Api/Accessors/OrderAccessor.cs", "public class OrderAccessor { public void Save(Order order) { } }"),
        ("react-app/src/api/OrderManager.ts", "import ApiClient from './ApiClient';\nconst PlaceOrder = (request: any) => ApiClient.invokeMethod('Api', 'OrderManager', 'PlaceOrder', request);\nexport default { PlaceOrder };\n"),
        ("react-app/src/views/CheckoutView.tsx", """
            import OrderManager from '../api/OrderManager';
            import { useCart } from '../stores/cartStore';
            export default function CheckoutView() {
              const onPay = async () => { useCart.getState(); await OrderManager.PlaceOrder({}); await OrderManager.Refund({}); };
              return <button onClick={onPay}>Pay</button>;
            }
            """),
        ("react-app/src/stores/cartStore.ts", "import { create } from 'zustand';\nexport const useCart = create((set) => ({\n  items: [],\n  clear: () => set({ items: [] }),\n}));\n"),
    ];

    [Fact]
    public async Task Calls_AreKeptOnlyToKnownMethodsAndResolvedThroughFieldsAndImports()
    {
        var model = (await app.Invoke<ParseCodebaseResponseDto>("SemanticModelManager", "ParseCodebase", new { ProjectName = NewProject() })).SemanticModel;

        // Price calls Save, which OrderAccessor defines, and Forget, which it does not, so only
        // Save is kept.
        var price = model.Engines.Single(e => e.Name == "PricingEngine").Methods.Single(m => m.Name == "Price");
        Assert.Equal(["Accessor:OrderAccessor.Save"], price.CalledMethods.Select(c => $"{c.OwnerType}:{c.OwnerName}.{c.MethodName}")); // not Forget: unknown
        // The dependency comes from the PricingEngine field; the private Check call adds none.
        Assert.Equal(["PricingEngine"], model.Managers.Single().Dependencies);

        var view = Assert.Single(model.Views);
        var onPay = Assert.Single(view.Methods); // the component function itself is not a method of the view
        Assert.Equal("onPay", onPay.Name);
        // Of onPay's three calls only PlaceOrder is kept, resolved through the OrderManager import
        // to the C# manager; Refund is in neither the api file nor the manager.
        var call = Assert.Single(onPay.CalledMethods);
        Assert.Equal(("Manager", "OrderManager", "PlaceOrder"), (call.OwnerType, call.OwnerName, call.MethodName));
        // cartStore.ts under src/stores is the only store.
        Assert.Equal("cartStore", Assert.Single(model.Stores).Name);
    }

    [Fact]
    public async Task EntityGraph_LinksEntitiesTheyContainAndLogicTheyUse()
    {
        var graph = await app.Invoke<DatabaseEntityGraphDto>("SemanticModelManager", "GetDatabaseEntityGraph", new { ProjectName = NewProject() });

        Assert.Contains(graph.Nodes, n => n.Name == "Money" && n.Type == "LogicEntity");
        // Order's List<OrderLine> property gives a Contains edge, and its Money property gives
        // UsesLogic, since Money is a logic entity.
        Assert.Contains(graph.Edges, e => (e.SourceId, e.TargetId, e.RelationshipType) == ("Order", "OrderLine", "Contains"));
        Assert.Contains(graph.Edges, e => (e.SourceId, e.TargetId, e.RelationshipType) == ("Order", "Money", "UsesLogic"));
    }

    [Fact]
    public async Task CallStack_RunsFromTheViewThroughTheManagerDownToTheAccessor()
    {
        var stack = await app.Invoke<SemanticCallStackDto>("SemanticModelManager", "GetCallStackForManagerMethod",
            new { ProjectName = NewProject(), ManagerName = "OrderManager", MethodName = "PlaceOrder" });

        // Unlike the sample's ProjectAccessor.All, the Save call is not named like a LINQ method,
        // so the stack reaches the accessor.
        Assert.Equal(["View:CheckoutView", "Manager:OrderManager", "Engine:PricingEngine", "Accessor:OrderAccessor"],
            stack.RootGroups.Select(g => $"{g.ArtifactType}:{g.ArtifactName}"));
        // The Order type comes from PlaceOrder's parameter.
        Assert.Contains(stack.Inputs, p => p.Type == "Order");
    }

    [Fact]
    public async Task Model_IsCachedUntilRefreshAndUnknownCallStacksAreErrors()
    {
        var name = NewProject();
        // This first parse, without Refresh, stores the model that the cached read below returns.
        await app.Invoke<ParseCodebaseResponseDto>("SemanticModelManager", "ParseCodebase", new { ProjectName = name });
        // A second manager is added after parsing; it appears only when Refresh forces a new
        // parse.
        File.WriteAllText(Path.Combine(app.Home, "RideProjects", name, "Services/App.Api/Managers/StockManager.cs"), "public class StockManager { public void Count() { } }");

        var cached = await app.Invoke<GetSolutionMacroSummaryResponseDto>("SemanticModelManager", "GetSolutionMacroSummary", new { ProjectName = name });
        var fresh = await app.Invoke<GetSolutionMacroSummaryResponseDto>("SemanticModelManager", "GetSolutionMacroSummary", new { ProjectName = name, Refresh = true });

        Assert.Single(cached.ArtifactGroups.Single(g => g.ArtifactType == "Manager").Artifacts);
        Assert.Equal(2, fresh.ArtifactGroups.Single(g => g.ArtifactType == "Manager").Artifacts.Count);
        var missing = await app.Post("SemanticModelManager", "GetCallStackForManagerMethod", new { ProjectName = name, ManagerName = "StockManager", MethodName = "Nothing" });
        // A method missing from a known manager is not reported as 404 but as 500.
        Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
    }
}
