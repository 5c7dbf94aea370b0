/*
 * Maps each StationId to the display text shown for it: a full and a short name, a control hint
 * for the vehicle post, and a name and control hint for the matching role at the base. Each method
 * is a plain switch, so the five can be called in any order and share no state. Any id not named
 * in a switch falls through to a dash, or to the hint for taking a post with keys 1–4.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
    public static class StationInfo
    {
        /// <summary>
        /// Four, the number of ids each switch names by case.
        /// </summary>
        public const int Count = 4;

        public static string Title(StationId id) => id switch
        {
            StationId.Driver => "Водитель",
            StationId.Gunner => "Наводчик",
            StationId.Shooter => "Стрелок",
            StationId.Collector => "Сборщик",
            _ => "—",
        };

        /// <summary>
        /// Abbreviated name, a three-letter form of the full name from Title.
        /// </summary>
        public static string Short(StationId id) => id switch
        {
            StationId.Driver => "Вод",
            StationId.Gunner => "Нав",
            StationId.Shooter => "Стр",
            StationId.Collector => "Сбр",
            _ => "—",
        };

        /// <summary>
        /// Hint for the post on the vehicle, whose numbers (6.5 m minimum range, jam at 180 °C,
        /// cooling to 55 °C) repeat values the gameplay is expected to use.
        /// </summary>
        public static string Controls(StationId id) => id switch
        {
            StationId.Driver =>
                "← → руль · W / ↑ газ · S / ↓ тормоз · мышью рычаг R–N–1–4 · Space ручник · Shift буст",
            StationId.Gunner =>
                "Мышь — наводка (башня медленная)   ЛКМ — выстрел в точку. Не ближе 6,5 м: тех, кто вплотную, бейте пулемётом",
            StationId.Shooter =>
                "Мышь — прицел · ЛКМ — пулемёт. При 180 °C заклинит до охлаждения до 55 °C; берегите ствол",
            StationId.Collector =>
                "E — кран / ремонт · Кран: мышь, ЛКМ гарпун и тянуть, Shift отпустить · Ремонт: ЛКМ / Space в зелёную зону",
            _ => "1–4 — занять пост",
        };

        /// <summary>
        /// Names for the same four ids when the crew is at the base rather than in the vehicle.
        /// </summary>
        public static string BaseTitle(StationId id) => id switch
        {
            StationId.Driver => "Фонарщик",
            StationId.Gunner => "Пушечная башня",
            StationId.Shooter => "Пулемётная вышка",
            StationId.Collector => "Подносчик",
            _ => "—",
        };

        public static string BaseControls(StationId id) => id switch
        {
            StationId.Driver => "Мышь — светить · ЛКМ — фокус 18°: башни наносят освещённым целям ×1,6 урона. Сам свет не ранит",
            StationId.Gunner => "Мышь — наводка   ЛКМ — выстрел, в темноту можно вслепую   E — сколоть лёд. Патроны приносит подносчик",
            StationId.Shooter => "Мышь — прицел   ЛКМ (держать) — очередь, в темноту можно вслепую   E — сколоть лёд. Патроны приносит подносчик",
            StationId.Collector => "WASD — бегом по базе   Ящик патронов берётся у склада и отдаётся башне сам   E (держать) — чинить частокол, башни, Фонарь, сбивать лёд",
            _ => "1–4 — занять пост",
        };
    }
}
