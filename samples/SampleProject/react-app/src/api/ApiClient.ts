export interface ApiClientRequestOptions {
  signal?: AbortSignal;
}

const invokeMethod = async <T>(serviceName: string, managerName: string, methodName: string, request: unknown, options?: ApiClientRequestOptions): Promise<T> => {
  const response = await fetch(`/api/${managerName}/${methodName}`, {
    method: "POST",
    headers: { "Content-Type": "application/json", "X-Service": serviceName },
    body: JSON.stringify(request),
    signal: options?.signal,
  });
  if (!response.ok) throw new Error(`${managerName}.${methodName}: ${response.status}`);
  return (await response.json()) as T;
};

export default { invokeMethod };
