/*
 * Builds a web host with controllers and Swagger, starts the MQTT connection on a separate thread,
 * then sets up the request pipeline and serves requests until shutdown.
 */
using renraro;

class Program
{
    static void Main(string[] args)
    {

        var builder = WebApplication.CreateBuilder(args);


        builder.Services.AddControllers();
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var app = builder.Build();


        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }


        // ConnectAsync logs and swallows connection failures, so a broker outage does not stop the
        // web host from starting.
        var thread = new Thread(async () =>
        {
            await MQTTClient.ConnectAsync();
        });

        thread.Start();

        app.UseHttpsRedirection();
        app.UseWebSockets();
        app.UseRouting();
        app.UseAuthorization();
        app.MapControllers();
        app.Run();
    }
}
