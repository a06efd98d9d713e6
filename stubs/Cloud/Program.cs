// Stands in for the remote servers the programs talk to: one file per server, all served by this
// one program from the data file given with --DataFile; what they receive is kept under --StoreFolder.
using Cloud;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(CloudStore.Load(builder.Configuration));
builder.Services.AddRequestDecompression();
// Installations ping every 1.5 minutes; the link holds for two missed pings.
builder.Services.AddSignalR(options => options.ClientTimeoutInterval = TimeSpan.FromMinutes(3)).AddMessagePackProtocol();
UpstreamBlobStore.Add(builder);

var app = builder.Build();
app.UseRequestDecompression();
app.UseMiddleware<LiveLinkAuthentication>();
LanvoTecCloud.Map(app);
LiveLink.Map(app);
MoveServer.Map(app);
SyncServer.Map(app);
CelestialApi.Map(app);
LinkTransfer.Map(app);
EndpointSecurityApi.Map(app);
UpstreamBlobStore.Map(app);
app.Run();
