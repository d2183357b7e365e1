using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Client = TelriNia.Xrm.PowerPack.UpdateLogoStaging.ImagesClient;
using Service = PowerEmail_WebSite.WCF;
using Xunit;

namespace TelriNia.Tests.Part065
{
    public class ImagesClientTests
    {
        // No client class or caller is in the tree and the image service is not rebuilt: the contract's images must
        // read on the service's side (021's data contract) as the client's array of them is written.
        [Fact]
        public void TheClientsImagesReadAsTheServicesImages()
        {
            var stream = new MemoryStream();
            new DataContractSerializer(typeof(Client.ImageItem[])).WriteObject(stream,
                new[] { new Client.ImageItem { Name = "logo.png", Type = Client.ImageType.Thumbnail, Image = "iVBORw0=" } });
            stream.Position = 0;

            var images = (List<Service.ImageItem>)new DataContractSerializer(typeof(List<Service.ImageItem>)).ReadObject(stream);

            var image = Assert.Single(images);
            Assert.Equal("logo.png", image.Name);
            Assert.Equal(Service.ImageType.Thumbnail, image.Type);
            Assert.Equal("iVBORw0=", image.Image);
        }
    }
}
