/*
 * Checks the product catalogue. It covers merging a server list, what survives a new Start, which
 * products may be requested or released, the queries that fill caller lists, and dropping requests
 * by activation state. Changes are read back through a fresh Start to show that requests and
 * synced data are saved.
 */
using System.Collections.Generic;
using WebCommu;
using Xunit;

namespace ResourceManager.Tests
{
    public class ProductTests
    {
        [Fact]
        public void TheServerListIsSyncedSavedAndReadBack()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            // Product 4 is requested before the sync so the test can show the request survives the
            // update.
            Assert.True(rm.m_ProductInfoManager.RequestProduct(4));
            WebProductInfo updated = TestHost.Product(4, ProductInfoType.Product, 2, "img_b");
            // A null target list from the server is read back as an empty list.
            updated.m_TargetAssets = null;
            // Products 2 and 3 are left out of the server list, so the sync removes them. Product
            // 5 is Software and product 6 a plain Product, neither requested by the user.
            List<WebProductInfo> server = new List<WebProductInfo>
            {
                TestHost.Product(1, ProductInfoType.DemoProduct), updated,
                TestHost.Product(5, ProductInfoType.Software), TestHost.Product(6, ProductInfoType.Product),
            };
            host.Play(rm.UpdateFromServer(server, new List<WebFileInfo>(), (code, id) => { }));

            ProductInfoManager products = host.Start().m_ProductInfoManager;
            Assert.Null(products.GetProduct(2));
            Assert.Null(products.GetProduct(3));
            Assert.Equal(2, products.GetProduct(4).m_Ver);
            Assert.Equal("img_b", products.GetProduct(4).m_IconResID);
            Assert.Empty(products.GetProduct(4).m_TargetAssets);
            Assert.Equal(1, products.GetProduct(4).m_UserRequest);
            // Product 5 ends up requested without a RequestProduct call, while the plain product 6
            // does not.
            Assert.Equal(1, products.GetProduct(5).m_UserRequest);
            Assert.Equal(0, products.GetProduct(6).m_UserRequest);
        }

        [Fact]
        public void SeedingRequestsSoftwareAndADemoProductIsReadBackRequested()
        {
            using TestHost host = new TestHost();
            ProductInfoManager products = host.Start().m_ProductInfoManager;
            // On the first start the demo product 1 is not requested, product 2 is requested and
            // product 4 is not.
            Assert.Equal(0, products.GetProduct(1).m_UserRequest);
            Assert.Equal(1, products.GetProduct(2).m_UserRequest);
            Assert.Equal(0, products.GetProduct(4).m_UserRequest);

            products = host.Start().m_ProductInfoManager;
            // On the next start the demo product is read back as requested, while product 4 stays
            // unrequested.
            Assert.Equal(1, products.GetProduct(1).m_UserRequest);
            Assert.Equal(0, products.GetProduct(4).m_UserRequest);
        }

        [Fact]
        public void RequestAndReleaseFollowTheProductType()
        {
            using TestHost host = new TestHost();
            ProductInfoManager products = host.Start().m_ProductInfoManager;
            Assert.True(products.RequestProduct(1));
            Assert.True(products.RequestProduct(4));
            // Products 2 and 3 refuse a request, as does the unknown id 9.
            Assert.False(products.RequestProduct(2));
            Assert.False(products.RequestProduct(3));
            Assert.False(products.RequestProduct(9));
            // A request is saved, as a new Start sees it.
            Assert.True(host.Start().m_ProductInfoManager.IsProductRequired(4));

            // Product 1 refuses release and stays required. Product 4 is released, and a new Start
            // also sees the release.
            Assert.False(products.ReleaseProduct(1));
            Assert.False(products.ReleaseProduct(9));
            Assert.True(products.ReleaseProduct(4));
            Assert.False(products.IsProductRequired(4));
            Assert.True(products.IsProductRequired(1));
            Assert.False(host.Start().m_ProductInfoManager.IsProductRequired(4));
        }

        [Fact]
        public void QueriesPickProductsByTypeAndRequest()
        {
            using TestHost host = new TestHost();
            ProductInfoManager products = host.Start().m_ProductInfoManager;
            products.RequestProduct(1);
            products.RequestProduct(4);
            // Both query lists start with a stale value, so the asserts show each query clears its
            // list before filling it.
            HashSet<string> icons = new HashSet<string> { "stale" };
            products.GetAllIconRes(ref icons);
            Assert.Equal(new[] { "img_a" }, icons);
            List<int> ids = new List<int> { 99 };
            products.GetAllProduct(ref ids);
            // GetAllProduct returns the demo product 1 and product 4 but not 2 or 3.
            Assert.Equal(new[] { 1, 4 }, ids);
            products.GetAllDemoProduct(ref ids);
            Assert.Equal(new[] { 1 }, ids);
            products.GetAllRequestedProduct(ref ids);
            Assert.Equal(new[] { 4 }, ids);
            // Only id 3 is a category, yet GetProduct still returns it by id.
            products.GetAllProductCategory(ref ids);
            Assert.Equal(new[] { 3 }, ids);
            Assert.Equal("product 3", products.GetProduct(3).m_Name);
        }

        [Fact]
        public void TheActivationFilterDropsTheRequestOfAProductNotActivated()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            host.Play(rm.UpdateFromServer(new List<WebProductInfo>
            {
                TestHost.Product(1, ProductInfoType.DemoProduct), TestHost.Product(4, ProductInfoType.Product),
                TestHost.Product(5, ProductInfoType.Product), TestHost.Product(6, ProductInfoType.Product),
            }, new List<WebFileInfo>(), (code, id) => { }));
            ProductInfoManager products = rm.m_ProductInfoManager;
            foreach (int id in new[] { 1, 4, 5, 6 })
            {
                products.RequestProduct(id);
            }
            // Product 4 is activated, product 5 is not, and product 6 is absent from the map.
            products.FilterByProductActivateStat(new Dictionary<int, ActivateInfo.ActivateStat>
            {
                { 4, ActivateInfo.ActivateStat.Activated }, { 5, ActivateInfo.ActivateStat.NotActivated },
            });
            // Both the activated product and the demo product 1 keep their requests; the demo
            // keeps it even though it is absent from the map.
            Assert.True(products.IsProductRequired(1));
            Assert.True(products.IsProductRequired(4));
            // Both the not-activated product 5 and the unlisted product 6 lose their requests.
            Assert.False(products.IsProductRequired(5));
            Assert.False(products.IsProductRequired(6));
        }
    }
}
