/*
 * Hands out counter values per KeyCode from the KeyCode table. GetValueAsync proposes the next
 * value without storing it, and UpdateValueAsync writes a chosen value back to the existing row.
 */
using ObroVo_Database.Models.Base;
using ObroVo_Database.SQLConnection;
using ObroVo_SharedKernal.Enum;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Transactions;

namespace PelmeLio.Util.KeyCodeUtil
{

    public class KeyCodeRepository : IKeyCodeRepository
    {
        private readonly LCDbContext context;

        public KeyCodeRepository(LCDbContext context)
        {
            this.context = context;
        }

        // Retrieve value
        public async Task<int> GetValueAsync(KeyCode keyCode)
        {
            var result = await context.KeyCode
                            .Where(k => k.Key == keyCode)
                            .Select(k => k.Value)
                            .FirstOrDefaultAsync();

            // FirstOrDefaultAsync yields 0 both when no row exists and when the stored value is 0.
            // In either case a new row with Value 1 is added and 1 is returned; otherwise a stored
            // 5 gives 6.
            if (result == 0)
            {
                await context.KeyCode.AddAsync(new KeyCodeModel()
                {
                    Key = keyCode,
                    Value = 1
                });
                await context.SaveChangesAsync();

                return 1;
            }

            return result + 1;

        }

        // Update value
        public async Task UpdateValueAsync(KeyCode keyCode, int newValue)
        {
            var keyCodeEntry = await context.KeyCode
                                    .FirstOrDefaultAsync(k => k.Key == keyCode);
            // A key with no row is ignored, so nothing is stored until GetValueAsync has created
            // it.
            if (keyCodeEntry != null)
            {
                keyCodeEntry.Value = newValue;
                await context.SaveChangesAsync();
            }
        }
    }
}
