// Reads the orders of one store that the portal's order history page shows, one event per order.
// The window strips `export ` from the top-level `export const` and `export function` lines and runs
// this file as a plain script in the page, so it holds nothing else at top level and imports nothing.
export const visibleBaeminStates = ['배달완료', '배달중', '주문취소'];

export function visibleBaeminEvents(document, { portalShopId, sourceId, storeName }) {
  const prefix = `[음식배달] ${storeName} `;
  return [...document.querySelectorAll('button')].flatMap((button) => {
    const text = (button.innerText || '').replace(/\s+/g, ' ').trim();
    const status = text.startsWith(prefix) ? visibleBaeminStates.find((state) => text.slice(prefix.length).split(' ')[0] === state) : undefined;
    if (!status) return [];
    // Only shown details count: a value inside a part that is still folded is not read.
    const value = (label) => [...button.parentElement.querySelectorAll('*')]
      .find((element) => element.checkVisibility() && element.innerText.trim() === label)?.nextElementSibling?.innerText.trim();
    const orderNo = value('주문번호'), orderedAt = value('주문일시'), amount = value('결제금액');
    if (!orderNo || !/^\d{4}-\d{2}-\d{2} \d{2}:\d{2}$/.test(orderedAt || '') || !/^\d{1,3}(,\d{3})*원$/.test(amount || '')) {
      throw new Error(`주문 상세를 읽지 못했습니다: ${text}`);
    }
    return [{ source_id: sourceId, portal_shop_id: portalShopId, store_name: storeName, order_no: orderNo, status, ordered_at: orderedAt, amount: Number(amount.replace(/\D/g, '')) }];
  });
}
