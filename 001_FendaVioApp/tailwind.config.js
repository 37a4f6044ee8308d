// Tailwind CSS v3 build of the utility classes used by the markup of FendaVio.UI and FendaVio.App.
// Built by Tailwind.targets (or `npm run build:css`) into wwwroot/css/app.css, which is not committed.
const defaultTheme = require('tailwindcss/defaultTheme');

// The colour names map to the --nf-* CSS variables. MainLayout sets most of them on <html> (as hex
// colours or color-mix() expressions); Styles/app.css gives every one a default. color-mix() lets the
// opacity modifiers (bg-primary/10, border-outline-variant/20, ...) work on such values.
const nf = (name) => `color-mix(in srgb, var(--nf-${name}) calc(<alpha-value> * 100%), transparent)`;
const names = [
  'primary', 'on-primary', 'primary-container', 'on-primary-container',
  'secondary', 'on-secondary', 'secondary-container', 'accent',
  'background', 'on-background', 'appbar-background',
  'surface', 'surface-bright', 'surface-dim', 'surface-variant',
  'surface-container', 'surface-container-low', 'surface-container-lowest',
  'surface-container-high', 'surface-container-highest',
  'on-surface', 'on-surface-variant', 'outline', 'outline-variant',
  'error', 'on-error', 'error-container',
  'success', 'on-success',
  'warning', 'on-warning', 'warning-container', 'on-warning-container',
  'info', 'tertiary', 'tertiary-container',
];

/** @type {import('tailwindcss').Config} */
module.exports = {
  content: [
    '../003_FendaVioUI/**/*.{razor,cs}',
    './**/*.{razor,cs,html}',
    '!../003_FendaVioUI/{bin,obj}/**',
    '!./{bin,obj,node_modules}/**',
  ],
  // Classes that exist only as pieces of interpolated strings (UserPerformance: bg-{tone}/10 text-{tone}
  // border-{tone}/{opacity}; Dashboard: text-{color}), which the content scan cannot see whole.
  safelist: [
    ...['primary', 'success', 'info', 'warning', 'error'].flatMap((c) => [`bg-${c}/10`, `text-${c}`]),
    'border-primary/10', 'border-success/15', 'border-info/15', 'border-warning/15',
  ],
  // MainLayout toggles nf-theme-dark / nf-theme-light on <html> (and removes "dark").
  darkMode: ['selector', '.nf-theme-dark'],
  theme: {
    extend: {
      colors: Object.fromEntries(names.map((n) => [n, nf(n)])),
      fontFamily: {
        headline: ['Outfit', ...defaultTheme.fontFamily.sans],
        display: ['Outfit', ...defaultTheme.fontFamily.sans],
        body: ['Inter', ...defaultTheme.fontFamily.sans],
      },
      // Steps the markup uses beyond the v3 scales (e.g. dark:bg-white/2, gap-4.5, w-7.5, active:scale-98,
      // border-3, hover:brightness-115, text-md); w-100 is meant as full width (as in Bootstrap).
      opacity: { 1: '0.01', 2: '0.02', 3: '0.03', 4: '0.04' },
      spacing: { 4.5: '1.125rem', 6.5: '1.625rem', 7.5: '1.875rem' },
      width: { 100: '100%' },
      scale: { 98: '.98' },
      borderWidth: { 3: '3px' },
      brightness: { 115: '1.15' },
      fontSize: { md: ['1rem', { lineHeight: '1.5rem' }] },
      keyframes: {
        'fade-in': {
          from: { opacity: '0', transform: 'translateY(4px)' },
          to: { opacity: '1', transform: 'translateY(0)' },
        },
      },
      animation: {
        'fade-in': 'fade-in 0.25s ease-out forwards',
      },
    },
  },
  plugins: [],
};
