// Stand-in for the CRM organization service: serves Execute, Create, Update and Delete of the
// library's service contract over SOAP 1.1, in memory, with the entity metadata of metadata.xml.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SoapCore;

namespace CrmServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Builds the server with the usual host arguments, such as --urls.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSoapCore();
            builder.Services.AddSingleton(new OrganizationService(Path.Combine(AppContext.BaseDirectory, "metadata.xml")));
            var app = builder.Build();
            ((IApplicationBuilder)app).UseSoapEndpoint<OrganizationService>("/XRMServices/2011/Organization.svc/web", new SoapEncoderOptions(), SoapSerializer.DataContractSerializer);
            return app;
        }
    }
}
