/*
 * Keeps user-defined sectors and their product lists in two PostgreSQL tables, custom_sectors and
 * sector_product_mapping, and reads and writes them with Dapper. Dynamic rows are copied into
 * CustomSector and SectorProductMapping objects. Most public methods first await
 * EnsureTablesAsync, which builds the schema once per instance behind a semaphore; the update,
 * delete, add and remove methods skip it and need the tables to exist already. Product lookups
 * match ids in lower case and fall back to SectorDefine when no database mapping exists.
 */
using Dapper;
using Futures.Core.Models;

namespace Futures.Core.Data
{
    public class SectorService : ISectorService
    {
        private readonly IDbConnectionFactory _db;
        /// <summary>
        /// Set only after every schema statement has succeeded. It is read without the lock as a
        /// fast path and read again under the lock.
        /// </summary>
        private bool _tablesEnsured;
        /// <summary>
        /// A count of one lets a single caller run the schema statements at a time; waiters are
        /// awaited rather than blocking a thread.
        /// </summary>
        private readonly SemaphoreSlim _tableLockAsync = new(1, 1);

        public SectorService(IDbConnectionFactory db) => _db = db;

        public async Task<List<CustomSector>> GetAllSectorsAsync()
        {
            await EnsureTablesAsync();
            await using var conn = _db.CreateConnection();
            // The COALESCE defaults keep NULL columns from reaching the string and int casts
            // below. Rows sort by sort_order, and by name where sort_order is equal.
            var rows = (await conn.QueryAsync(
                "SELECT id, name, COALESCE(description,'') AS description, COALESCE(sort_order,0) AS sort_order, COALESCE(asset_type,'Futures') AS asset_type, created_at, updated_at FROM custom_sectors ORDER BY sort_order, name")).ToList();
            var sectors = new List<CustomSector>();
            foreach (var r in rows)
            {
                sectors.Add(new CustomSector
                {
                    Id = (int)r.id,
                    Name = (string)r.name,
                    Description = (string)r.description,
                    SortOrder = (int)r.sort_order,
                    AssetType = (string)r.asset_type,
                    CreatedAt = (DateTime)r.created_at,
                    UpdatedAt = (DateTime)r.updated_at,
                });
            }
            // Products load one sector at a time, each with its own query and connection, so N
            // sectors cost N+1 queries.
            foreach (var s in sectors)
                s.Products = await GetProductsForSectorAsync(s.Id);
            return sectors;
        }

        public async Task<List<CustomSector>> GetSectorsByAssetTypeAsync(string assetType)
        {
            await EnsureTablesAsync();
            await using var conn = _db.CreateConnection();
            // The filter is an exact match on the stored column, so rows whose asset_type is NULL
            // are left out even though the SELECT would label them 'Futures'.
            var rows = (await conn.QueryAsync(
                "SELECT id, name, COALESCE(description,'') AS description, COALESCE(sort_order,0) AS sort_order, COALESCE(asset_type,'Futures') AS asset_type, created_at, updated_at FROM custom_sectors WHERE asset_type = @atype ORDER BY sort_order, name", new { atype = assetType })).ToList();
            var sectors = new List<CustomSector>();
            foreach (var r in rows)
            {
                sectors.Add(new CustomSector
                {
                    Id = (int)r.id,
                    Name = (string)r.name,
                    Description = (string)r.description,
                    SortOrder = (int)r.sort_order,
                    AssetType = (string)r.asset_type,
                    CreatedAt = (DateTime)r.created_at,
                    UpdatedAt = (DateTime)r.updated_at,
                });
            }
            foreach (var s in sectors)
                s.Products = await GetProductsForSectorAsync(s.Id);
            return sectors;
        }

        public async Task<CustomSector?> GetSectorByIdAsync(int sectorId)
        {
            await EnsureTablesAsync();
            await using var conn = _db.CreateConnection();
            var r = await conn.QueryFirstOrDefaultAsync(
                "SELECT id, name, COALESCE(description,'') AS description, COALESCE(sort_order,0) AS sort_order, COALESCE(asset_type,'Futures') AS asset_type, created_at, updated_at FROM custom_sectors WHERE id = @id",
                new { id = sectorId });
            // An unknown id returns null without running the product query.
            if (r == null) return null;
            var sector = new CustomSector
            {
                Id = (int)r.id,
                Name = (string)r.name,
                Description = (string)r.description,
                SortOrder = (int)r.sort_order,
                AssetType = (string)r.asset_type,
                CreatedAt = (DateTime)r.created_at,
                UpdatedAt = (DateTime)r.updated_at,
            };
            sector.Products = await GetProductsForSectorAsync(sector.Id);
            return sector;
        }

        public async Task<string?> GetSectorNameForProductAsync(string productId)
        {
            await EnsureTablesAsync();
            // The id is upper-cased for the SectorDefine fallback and lower-cased for SQL. For
            // "rb", SQL gets "rb" and the fallback gets "RB".
            productId = productId.ToUpper();
            await using var conn = _db.CreateConnection();
            // One product may sit in several sectors, since uniqueness is only per (sector_id,
            // product_id). LIMIT 1 with no ORDER BY then returns any one of those names.
            var sectorName = await conn.ExecuteScalarAsync<string?>(
                @"SELECT cs.name FROM custom_sectors cs
                     INNER JOIN sector_product_mapping spm ON spm.sector_id = cs.id
                     WHERE LOWER(spm.product_id) = @pid
                     LIMIT 1",
                new { pid = productId.ToLower() });
            // A null or empty name from the database both fall through to SectorDefine.
            if (!string.IsNullOrEmpty(sectorName)) return sectorName;
            return SectorDefine.GetSector(productId);
        }

        public async Task<string?> GetSectorNameForProductAsync(string productId, string assetType)
        {
            await EnsureTablesAsync();
            productId = productId.ToUpper();
            await using var conn = _db.CreateConnection();
            // Only sectors of the given asset type are searched, but the SectorDefine fallback
            // below ignores assetType.
            var sectorName = await conn.ExecuteScalarAsync<string?>(
                @"SELECT cs.name FROM custom_sectors cs
                     INNER JOIN sector_product_mapping spm ON spm.sector_id = cs.id
                     WHERE LOWER(spm.product_id) = @pid AND cs.asset_type = @atype
                     LIMIT 1",
                new { pid = productId.ToLower(), atype = assetType });
            if (!string.IsNullOrEmpty(sectorName)) return sectorName;
            return SectorDefine.GetSector(productId);
        }

        public async Task<Dictionary<string, string>> GetAllProductSectorMappingAsync()
        {
            await EnsureTablesAsync();
            // Case-insensitive keys let a database id such as "cu" replace a SectorDefine entry
            // stored as "CU".
            var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // First: add all SectorDefine mappings (case-insensitive)
            foreach (var pid in SectorDefine.GetAllProductIds())
                mapping[pid] = SectorDefine.GetSector(pid);
            // Then: override with DB custom sector assignments
            await using var conn = _db.CreateConnection();
            var rows = await conn.QueryAsync(
                @"SELECT LOWER(spm.product_id) AS product_id, cs.name
                 FROM sector_product_mapping spm
                 INNER JOIN custom_sectors cs ON cs.id = spm.sector_id");
            foreach (var r in rows)
            {
                // If SectorDefine maps "CU" to one sector and the table maps "cu" to "Metals", the
                // result holds "CU" = "Metals". When a product is in several sectors, the last row
                // read wins, and row order is not fixed.
                string pid = ((string)r.product_id).ToUpper();
                string name = (string)r.name;
                mapping[pid] = name; // override if exists
            }
            return mapping;
        }

        public async Task<int> CreateSectorAsync(string name, string description = "", int sortOrder = 0, string assetType = "Futures")
        {
            await EnsureTablesAsync();
            await using var conn = _db.CreateConnection();
            // RETURNING id makes the scalar result the new row's generated SERIAL key. Both
            // timestamps come from the database clock.
            return await conn.ExecuteScalarAsync<int>(
                @"INSERT INTO custom_sectors (name, description, sort_order, asset_type, created_at, updated_at)
                     VALUES (@name, @desc, @order, @atype, NOW(), NOW())
                     RETURNING id",
                new { name, desc = description, order = sortOrder, atype = assetType });
        }

        public async Task UpdateSectorAsync(int sectorId, string name, string description, int sortOrder)
        {
            await using var conn = _db.CreateConnection();
            // asset_type is not changed here. An unknown id updates no rows and raises no error.
            await conn.ExecuteAsync(
                @"UPDATE custom_sectors SET name = @name, description = @desc, sort_order = @order, updated_at = NOW() WHERE id = @id",
                new { id = sectorId, name, desc = description, order = sortOrder });
        }

        public async Task DeleteSectorAsync(int sectorId)
        {
            await using var conn = _db.CreateConnection();
            // Mappings are removed before the sector row, so no referencing rows remain when it is
            // deleted. The two statements run separately, with no transaction.
            await conn.ExecuteAsync("DELETE FROM sector_product_mapping WHERE sector_id = @id", new { id = sectorId });
            await conn.ExecuteAsync("DELETE FROM custom_sectors WHERE id = @id", new { id = sectorId });
        }

        public async Task AddProductToSectorAsync(int sectorId, string productId, string exchangeId)
        {
            await using var conn = _db.CreateConnection();
            // The display label is copied into the row when the product is added and is not
            // refreshed later.
            var pname = ProductChineseName.GetDisplayLabel(productId);
            var sql = @"INSERT INTO sector_product_mapping (sector_id, product_id, exchange_id, product_name)
                     VALUES (@sid, @pid, @eid, @pname)
                     ON CONFLICT DO NOTHING";
            // Ids are stored upper-case, but reads compare LOWER(product_id), so stored case does
            // not affect matching.
            await conn.ExecuteAsync(sql, new { sid = sectorId, pid = productId.ToUpper(), eid = exchangeId, pname = pname });
        }

        public async Task RemoveProductFromSectorAsync(int mappingId)
        {
            await using var conn = _db.CreateConnection();
            // Takes the mapping row's own id, not a product id, so it removes exactly one sector
            // assignment.
            await conn.ExecuteAsync("DELETE FROM sector_product_mapping WHERE id = @id", new { id = mappingId });
        }

        public async Task<List<(string productId, string exchangeId, string productName)>> GetUnassignedProductsAsync()
        {
            await EnsureTablesAsync();
            var result = new List<(string, string, string)>();
            await using var conn = _db.CreateConnection();
            // A product counts as unassigned only if no sector of any asset type holds it.
            // DISTINCT works on the pair, so a product listed under two exchanges yields two
            // entries.
            var rows = await conn.QueryAsync(
                @"SELECT DISTINCT f.product_id, f.exchange_id
                 FROM futures f
                 WHERE f.product_id IS NOT NULL AND f.product_id != ''
                   AND LOWER(f.product_id) NOT IN (
                       SELECT DISTINCT LOWER(spm.product_id) FROM sector_product_mapping spm
                   )
                 ORDER BY f.product_id");
            foreach (var r in rows)
            {
                string productId = (string)r.product_id;
                string exchangeId = (string)r.exchange_id;
                string chineseName = ProductChineseName.GetDisplayLabel(productId);
                result.Add((productId, exchangeId, chineseName));
            }
            return result;
        }

        public async Task<List<(string productId, string exchangeId, string productName)>> GetUnassignedProductsAsync(string assetType)
        {
            await EnsureTablesAsync();
            var result = new List<(string, string, string)>();
            await using var conn = _db.CreateConnection();
            // Only mappings in sectors of the given asset type count here, so a product assigned
            // only to another type's sector is still listed.
            var rows = await conn.QueryAsync(
                @"SELECT DISTINCT f.product_id, f.exchange_id
                 FROM futures f
                 WHERE f.product_id IS NOT NULL AND f.product_id != ''
                   AND LOWER(f.product_id) NOT IN (
                       SELECT DISTINCT LOWER(spm.product_id)
                       FROM sector_product_mapping spm
                       INNER JOIN custom_sectors cs ON cs.id = spm.sector_id
                       WHERE cs.asset_type = @atype
                   )
                 ORDER BY f.product_id", new { atype = assetType });
            foreach (var r in rows)
            {
                string productId = (string)r.product_id;
                string exchangeId = (string)r.exchange_id;
                string chineseName = ProductChineseName.GetDisplayLabel(productId);
                result.Add((productId, exchangeId, chineseName));
            }
            return result;
        }

        private async Task<List<SectorProductMapping>> GetProductsForSectorAsync(int sectorId)
        {
            await using var conn = _db.CreateConnection();
            // Opens its own connection per call. Missing exchange_id and product_name become empty
            // strings so the casts succeed.
            var rows = await conn.QueryAsync(
                "SELECT id, sector_id, product_id, COALESCE(exchange_id,'') AS exchange_id, COALESCE(product_name,'') AS product_name FROM sector_product_mapping WHERE sector_id = @sid ORDER BY product_id",
                new { sid = sectorId });
            return rows.Select(r => new SectorProductMapping
            {
                Id = (int)r.id,
                SectorId = (int)r.sector_id,
                ProductId = (string)r.product_id,
                ExchangeId = (string)r.exchange_id,
                ProductName = (string)r.product_name,
            }).ToList();
        }

        private async Task EnsureTablesAsync()
        {
            // Fast path: once the schema is in place, later calls skip the semaphore entirely.
            if (_tablesEnsured) return;
            await _tableLockAsync.WaitAsync();
            try
            {
                // Checked again after the wait, so callers queued behind the first one do not
                // rerun the statements.
                if (_tablesEnsured) return;
                await using var conn = _db.CreateConnection();
                // Opened explicitly so every schema statement below reuses one open connection.
                await conn.OpenAsync();
                const string createSectors = @"CREATE TABLE IF NOT EXISTS custom_sectors (
                id SERIAL PRIMARY KEY,
                name VARCHAR(200) NOT NULL,
                description TEXT DEFAULT '',
                sort_order INT DEFAULT 0,
                asset_type VARCHAR(20) DEFAULT 'Futures',
                created_at TIMESTAMP DEFAULT NOW(),
                updated_at TIMESTAMP DEFAULT NOW()
            )";
                await conn.ExecuteAsync(createSectors);
                // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so this adds
                // asset_type to a custom_sectors table that lacks it.
                const string migSectors = @"ALTER TABLE custom_sectors ADD COLUMN IF NOT EXISTS asset_type VARCHAR(20) DEFAULT 'Futures'";
                await conn.ExecuteAsync(migSectors);
                // Created after custom_sectors because sector_id references it. ON DELETE CASCADE
                // also drops mappings when a sector row is deleted.
                const string createMapping = @"CREATE TABLE IF NOT EXISTS sector_product_mapping (
                id SERIAL PRIMARY KEY,
                sector_id INT NOT NULL REFERENCES custom_sectors(id) ON DELETE CASCADE,
                product_id VARCHAR(50) NOT NULL,
                exchange_id VARCHAR(20) DEFAULT '',
                product_name VARCHAR(200) DEFAULT '',
                UNIQUE(sector_id, product_id)
            )";
                await conn.ExecuteAsync(createMapping);
                // Indexes the same LOWER(product_id) expression that the lookup and
                // unassigned-product queries filter on.
                const string createIdx = "CREATE INDEX IF NOT EXISTS idx_sector_product_mapping_product ON sector_product_mapping(LOWER(product_id))";
                await conn.ExecuteAsync(createIdx);
                // If any statement above throws, this line is not reached, so the next call tries
                // the whole schema setup again.
                _tablesEnsured = true;
            }
            finally
            {
                // Released in finally so a failed setup does not leave later callers waiting
                // forever.
                _tableLockAsync.Release();
            }
        }
    }
}
