using LanvoTec.Patterns.Chain;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanvoTec.Tests.Chain;

public class ChainTests
{
    class Context() : ChainContext(NullLogger.Instance)
    {
        public List<string> Calls { get; } = new();
    }

    class Resolver : IChainHandlerResolver
    {
        public THandler Resolve<THandler, T>() where THandler : ChainHandler<T> where T : ChainContext => Activator.CreateInstance<THandler>();
    }

    class A : ChainHandler<Context>
    {
        public override Task Handle(Context c, CancellationToken ct = default) { c.Calls.Add("A"); return Next(c, ct); }
    }

    class B : ChainHandler<Context>
    {
        public override Task Handle(Context c, CancellationToken ct = default) { c.Calls.Add("B"); return Next(c, ct); }
    }

    class C : ChainHandler<Context>
    {
        public override Task Handle(Context c, CancellationToken ct = default) { c.Calls.Add("C"); return Next(c, ct); }
    }

    class Stop : ChainHandler<Context>
    {
        public override Task Handle(Context c, CancellationToken ct = default) { c.Calls.Add("Stop"); return Task.CompletedTask; }
    }

    class Throw : ChainHandler<Context>
    {
        public override Task Handle(Context c, CancellationToken ct = default) => throw new InvalidOperationException("boom");
    }

    static ChainHandlerFactory<Context> Factory() => new(new Resolver());

    [Fact]
    public async Task Handlers_run_in_link_order()
    {
        var context = new Context();
        await Factory().Link<A>().Link<B>().Link<C>().RunChain(context);

        Assert.Equal(new[] { "A", "B", "C" }, context.Calls);
        Assert.True(context.Succeeded);
        Assert.Equal("C", context.LastCalledHandler);
    }

    [Fact]
    public async Task A_handler_that_does_not_call_next_stops_the_chain()
    {
        var context = new Context();
        await Factory().Link<A>().Link<Stop>().Link<C>().RunChain(context);

        Assert.Equal(new[] { "A", "Stop" }, context.Calls);
    }

    [Fact]
    public async Task An_exception_is_recorded_as_the_failure_feature()
    {
        var context = new Context();
        await Factory().Link<A>().Link<Throw>().Link<C>().RunChain(context);

        Assert.False(context.Succeeded);
        Assert.True(context.GetFeature<UnhandledExceptionFailureFeature>(out var failure));
        Assert.Equal("boom", failure.Exception.Message);
        Assert.Equal(new[] { "A" }, context.Calls);
    }
}
