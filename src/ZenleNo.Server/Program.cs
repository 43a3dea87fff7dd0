using ZenleNo.Server;

// Servidor autónomo (headless): las opciones vienen de la línea de comandos, --runtime para
// RuntimePath y las demás por el nombre de la propiedad (--Port, --BindAddress, --DataDirectory…).
var options = new ServerOptions();
new ConfigurationBuilder()
    .AddCommandLine(args, new Dictionary<string, string> { ["--runtime"] = nameof(ServerOptions.RuntimePath) })
    .Build()
    .Bind(options);
var app = await ServerHost.StartAsync(options);
await app.WaitForShutdownAsync();
