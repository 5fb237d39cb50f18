// Stand-in for S1API.Stations: chemistry station recipes a mod builds, made into the game's station recipes and given to its chemistry station screens.
using UnityEngine;
using GameItems = Il2CppScheduleOne.ItemFramework;
using GameRecipe = Il2CppScheduleOne.StationFramework.StationRecipe;

namespace S1API.Stations
{
    /// <summary>One ingredient slot of a recipe: any one of its items, so many of them.</summary>
    public sealed class ChemistryStationRecipeIngredient
    {
        internal ChemistryStationRecipeIngredient(IReadOnlyList<string> itemIds, int quantity)
        {
            ItemIds = itemIds;
            Quantity = quantity;
        }

        /// <summary>The items that fill the slot, by id.</summary>
        public IReadOnlyList<string> ItemIds { get; }

        internal int Quantity { get; }
    }

    /// <summary>A recipe a mod registered, and the game's station recipe made from it.</summary>
    public sealed class ChemistryStationRecipe
    {
        internal ChemistryStationRecipe(string recipeId, IReadOnlyList<ChemistryStationRecipeIngredient> ingredients, GameRecipe recipe)
        {
            RecipeID = recipeId;
            Ingredients = ingredients;
            S1StationRecipe = recipe;
        }

        public string RecipeID { get; }

        public IReadOnlyList<ChemistryStationRecipeIngredient> Ingredients { get; }

        /// <summary>The game's recipe, as the chemistry station runs it.</summary>
        internal GameRecipe S1StationRecipe { get; }

        /// <summary>The cooking temperature and its tolerance, when the recipe has one; the game's recipes here don't keep it.</summary>
        internal (float Temperature, float Tolerance)? Temperature { get; init; }
    }

    /// <summary>The registered chemistry station recipes.</summary>
    public static class ChemistryStationRecipes
    {
        private static readonly List<ChemistryStationRecipe> all = new();

        /// <summary>Builds a recipe, makes the game's recipe from it and gives it to every chemistry station screen.</summary>
        public static ChemistryStationRecipe CreateAndRegister(Action<ChemistryStationRecipeBuilder> configure)
        {
            var builder = new ChemistryStationRecipeBuilder();
            configure?.Invoke(builder);
            var recipe = builder.Build();
            if (all.Any(r => string.Equals(r.RecipeID, recipe.RecipeID, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"A recipe \"{recipe.RecipeID}\" is already registered.");
            }

            all.Add(recipe);
            ShareWithScreens();
            return recipe;
        }

        /// <summary>Every recipe registered so far, in order.</summary>
        public static IReadOnlyList<ChemistryStationRecipe> GetAll() => all.ToArray();

        /// <summary>Adds every registered recipe to each chemistry station screen's list where it is missing.</summary>
        internal static void ShareWithScreens()
        {
            foreach (var screen in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.UI.Stations.ChemistryStationInterface>())
            {
                var list = screen != null ? screen.Recipes : null;
                if (list == null)
                {
                    continue;
                }

                foreach (var recipe in all)
                {
                    var known = false;
                    for (var i = 0; i < list.Count && !known; i++)
                    {
                        known = list[i] != null && string.Equals(list[i].RecipeID, recipe.RecipeID, StringComparison.OrdinalIgnoreCase);
                    }

                    if (!known)
                    {
                        list.Add(recipe.S1StationRecipe);
                    }
                }
            }
        }
    }

    /// <summary>Sets a chemistry station recipe up.</summary>
    public sealed class ChemistryStationRecipeBuilder
    {
        private readonly List<(string[] Ids, int Quantity)> ingredients = new();
        private string recipeId;
        private string title;
        private int cookTimeMinutes = 60;
        private Color finalLiquidColor = Color.white;
        private (string Id, int Quantity)? product;
        private (float Temperature, float Tolerance)? temperature;

        internal ChemistryStationRecipeBuilder()
        {
        }

        public ChemistryStationRecipeBuilder WithRecipeId(string recipeId)
        {
            this.recipeId = recipeId;
            return this;
        }

        public ChemistryStationRecipeBuilder WithTitle(string title)
        {
            this.title = title;
            return this;
        }

        public ChemistryStationRecipeBuilder WithCookTimeMinutes(int minutes)
        {
            cookTimeMinutes = minutes;
            return this;
        }

        /// <summary>The colour of the liquid when the cook is done.</summary>
        public ChemistryStationRecipeBuilder WithFinalLiquidColor(Color color)
        {
            finalLiquidColor = color;
            return this;
        }

        /// <summary>An ingredient slot that takes any one of <paramref name="itemIds"/>.</summary>
        public ChemistryStationRecipeBuilder WithIngredientOptions(string[] itemIds, int quantity)
        {
            ingredients.Add(((string[])itemIds.Clone(), quantity));
            return this;
        }

        public ChemistryStationRecipeBuilder WithIngredient(string itemId, int quantity)
        {
            ingredients.Add((new[] { itemId }, quantity));
            return this;
        }

        /// <summary>What the recipe makes, and how many.</summary>
        public ChemistryStationRecipeBuilder WithProduct(string itemId, int quantity)
        {
            product = (itemId, quantity);
            return this;
        }

        /// <summary>The cooking temperature and how far from it the cook may stray.</summary>
        public ChemistryStationRecipeBuilder WithTemperature(float temperature, float tolerance)
        {
            this.temperature = (temperature, tolerance);
            return this;
        }

        /// <summary>Makes the game's recipe; every item named must be registered.</summary>
        internal ChemistryStationRecipe Build()
        {
            if (string.IsNullOrEmpty(recipeId))
            {
                throw new InvalidOperationException("A recipe needs WithRecipeId.");
            }

            if (product == null)
            {
                throw new InvalidOperationException($"The recipe {recipeId} needs WithProduct.");
            }

            if (ingredients.Count == 0)
            {
                throw new InvalidOperationException($"The recipe {recipeId} has no ingredients.");
            }

            var recipe = ScriptableObject.CreateInstance<GameRecipe>();
            recipe.name = recipeId;
            recipe.RecipeID = recipeId;
            recipe.RecipeTitle = title ?? recipeId;
            recipe.CookTime_Mins = cookTimeMinutes;
            recipe.FinalLiquidColor = finalLiquidColor;
            recipe.Ingredients = new Il2CppSystem.Collections.Generic.List<GameRecipe.IngredientQuantity>();
            recipe.Product = new GameRecipe.ItemQuantity { Item = Item(product.Value.Id), Quantity = product.Value.Quantity };

            var wrapped = new List<ChemistryStationRecipeIngredient>();
            foreach (var (ids, quantity) in ingredients)
            {
                var items = new Il2CppSystem.Collections.Generic.List<GameItems.ItemDefinition>();
                foreach (var id in ids)
                {
                    items.Add(Item(id));
                }

                recipe.Ingredients.Add(new GameRecipe.IngredientQuantity { Items = items, Quantity = quantity });
                wrapped.Add(new ChemistryStationRecipeIngredient(ids, quantity));
            }

            return new ChemistryStationRecipe(recipeId, wrapped, recipe) { Temperature = temperature };
        }

        private GameItems.ItemDefinition Item(string id)
            => Il2CppScheduleOne.Registry.GetItem(id)
                ?? throw new InvalidOperationException($"The recipe {recipeId} names \"{id}\", which isn't registered.");
    }
}
